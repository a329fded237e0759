/*
 * Wraps a pointer to a native addition result from core.dll and exposes its touched flag, contact
 * area and contact contours. The contours are drawn through Substraction.DrawContours. Contours
 * and area are fetched from native code on first use and then cached, so later reads skip the
 * native call. Dispose or the finalizer runs the native destructor once and zeroes the pointer;
 * after that, uncached reads throw ObjectDisposedException.
 */
using Hi.Disp;
using SyraVo;
using Hi.Native;
using System.IO;
using System.Runtime.InteropServices;
using Resources;

namespace SyveVan;

public class UnmanagedAddition : IDisplayee, IExpandToBox3d, IDisposable
{
    [DllImport("core.dll")]
    private static extern void addition__dtor(nint self);

    [DllImport("core.dll")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool addition__IsTouched(nint self);

    [DllImport("core.dll")]
    private static extern int addition__GetContactContoursBufSize(nint self);

    [DllImport("core.dll")]
    private static extern unsafe void addition__GetContactContours(nint self, byte* outBuf);

    [DllImport("core.dll")]
    private static extern double addition__GetContactContourArea(nint self);

    [DllImport("core.dll")]
    private static extern void addition_GetExpandToBox3d(nint self, ref box3d_t box3D);

    [DllImport("core.dll")]
    private static extern void addition_Render(nint self, ref bind_t bind);

    internal nint GetPtr() => addition;
    private nint addition;
    /// <summary>
    /// Null until the first ContactContours read fills it.
    /// </summary>
    private List<List<vec3d_t>>? contactContours;

    internal UnmanagedAddition(nint addition)
    {
        this.addition = addition;
    }

    private bool disposed;

    public bool IsTouched
    {
        get
        {
            CheckDisposed();
            return addition__IsTouched(GetPtr());
        }
    }

    public unsafe List<List<vec3d_t>> ContactContours
    {
        get
        {
            // A cached value is returned even after disposal, because the disposal check comes
            // after the cache check.
            if (contactContours != null) return contactContours;
            CheckDisposed();
            int bufSize = addition__GetContactContoursBufSize(GetPtr());
            // The fixed statement pins the managed array while native code fills it and the stream
            // reads it through the pointer.
            fixed (byte* bytes = new byte[bufSize])
            {
                addition__GetContactContours(GetPtr(), bytes);
                using var byteStream = new UnmanagedMemoryStream(bytes, bufSize);
                using (var reader = new BinaryReader(byteStream))
                {
                    // The buffer uses the same count-prefixed layout as
                    // Substraction.ContactContoursReadBin.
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
            // NaN marks the area as not yet fetched, and the first read replaces it.
            if (double.IsNaN(contactContoursArea))
            {
                CheckDisposed();
                contactContoursArea = addition__GetContactContourArea(GetPtr());
            }

            return contactContoursArea;
        }
    }

    private double contactContoursArea = double.NaN;
    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            // The flag stops Dispose and the finalizer from destroying the native object twice.
            addition__dtor(GetPtr());
            addition = System.IntPtr.Zero;
            disposed = true;
        }
    }

    ~UnmanagedAddition()
    {
        Dispose(disposing: false);
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    private void CheckDisposed()
    {
        if (disposed)
            throw new ObjectDisposedException(Strings.GetText133(), Strings.GetText134());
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
        // Reads ContactContours, so the first call fetches them from native code.
        dst = dst.Expanded(ContactContours.SelectMany(single => single));
    }
}
