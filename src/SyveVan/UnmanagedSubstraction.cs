/*
 * Wraps a pointer to a native subtraction result from core.dll and reads its touched flag, contact
 * area and contact contours on demand. Contours and area are cached after their first native read;
 * the Substraction(UnmanagedSubstraction) constructor copies them into a managed record this way.
 * Disposal destroys the native object once and sets SubstractionPtr to zero. After that, any read
 * that still needs native data throws ObjectDisposedException. Drawing reuses
 * Substraction.DrawContours.
 */
using Hi.Disp;
using SyraVo;
using Hi.Native;
using System.Runtime.InteropServices;
using Resources;

namespace SyveVan;

public class UnmanagedSubstraction : IDisplayee, IExpandToBox3d, IDisposable
{
    [DllImport("core.dll")]
    private static extern void substraction__dtor(nint substractionPtr);

    [DllImport("core.dll")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool substraction__IsTouched(nint substractionPtr);

    [DllImport("core.dll")]
    private static extern int substraction__GetContactContoursBufSize(nint substractionPtr);

    [DllImport("core.dll")]
    private static extern unsafe void substraction__GetContactContours(nint substractionPtr, byte* outBuf);

    [DllImport("core.dll")]
    private static extern double substraction__GetContactContourArea(nint substractionPtr);

    [DllImport("core.dll")]
    private static extern void substraction_GetExpandToBox3d(nint substractionPtr, ref box3d_t box3D);

    [DllImport("core.dll")]
    private static extern void substraction_Render(nint substractionPtr, ref bind_t bind);

    /// <summary>
    /// Stays readable after disposal, but its value is then zero.
    /// </summary>
    public nint SubstractionPtr { get; private set; }
    private List<List<vec3d_t>>? contactContours;

    internal UnmanagedSubstraction(nint substractionPtr)
    {
        SubstractionPtr = substractionPtr;
    }

    private bool disposed;

    public bool IsTouched
    {
        get
        {
            CheckDisposed();
            // Not cached, so every read calls native code and fails after disposal.
            return substraction__IsTouched(SubstractionPtr);
        }
    }

    public unsafe List<List<vec3d_t>> ContactContours
    {
        get
        {
            // Returned from the cache regardless of disposal state.
            if (contactContours != null) return contactContours;
            CheckDisposed();
            // Native code reports the byte size first, so the managed buffer can hold the whole
            // encoding before it is filled.
            int bufSize = substraction__GetContactContoursBufSize(SubstractionPtr);
            fixed (byte* bytes = new byte[bufSize])
            {
                substraction__GetContactContours(SubstractionPtr, bytes);
                using var byteStream = new UnmanagedMemoryStream(bytes, bufSize);
                using (var reader = new BinaryReader(byteStream))
                {
                    // The encoding is an int32 contour count, then, for each contour, an int32
                    // point count and its points.
                    int outerCount = reader.ReadInt32();
                    contactContours = new List<List<vec3d_t>>(outerCount);
                    for (int outerIndex = 0; outerIndex < outerCount; outerIndex++)
                    {
                        int innerCount = reader.ReadInt32();
                        var contour = new List<vec3d_t>(innerCount);
                        for (int innerIndex = 0; innerIndex < innerCount; innerIndex++)
                        {
                            contour.Add(new vec3d_t(reader));
                        }

                        contactContours.Add(contour);
                    }
                }
            }

            return contactContours;
        }
    }

    public double ContactContoursArea
    {
        get
        {
            // NaN is the not-yet-fetched marker.
            if (double.IsNaN(contactContoursArea))
            {
                CheckDisposed();
                contactContoursArea = substraction__GetContactContourArea(SubstractionPtr);
            }

            return contactContoursArea;
        }
    }

    private double contactContoursArea = double.NaN;
    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            // Guarded by the flag, so an explicit Dispose and the finalizer cannot both destroy
            // the native object.
            substraction__dtor(SubstractionPtr);
            SubstractionPtr = System.IntPtr.Zero;
            disposed = true;
        }
    }

    ~UnmanagedSubstraction()
    {
        Dispose(disposing: false);
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        // After explicit disposal the finalizer has nothing left to do.
        GC.SuppressFinalize(this);
    }

    private void CheckDisposed()
    {
        if (disposed)
            throw new ObjectDisposedException(Strings.GetText135(), Strings.GetText136());
    }

    public void DisplayContours(Disp.Bind bind)
    {
        Substraction.DrawContours(ContactContours, bind);
    }

    public void Display(Disp.Bind bind)
    {
        DisplayContours(bind);
    }

    public void ExpandToBox3d(ref box3d_t dst)
    {
        // The first call reads the contours from native code if they are not cached yet.
        dst = dst.Expanded(ContactContours.SelectMany(single => single));
    }
}
