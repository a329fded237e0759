using System;
using System.Threading;
using CubeTreeDemo;

namespace Hi.Machining;

/// <summary>
/// The native products bundle returned by <see cref="GeomStepUtil.Run"/>. It is freed by
/// <see cref="Dispose"/> or by finalization. Its blocks are read through <see cref="GetBytes"/>
/// or <see cref="FillBytes"/>.
/// </summary>
// The native products bundle: released by native machining_geom_step__delete.
public sealed class GeomStepProducts : IDisposable
{
    /// <summary>
    /// Zero once released; Release swaps it out atomically so the native delete runs at most once,
    /// even when Dispose and the finalizer race.
    /// </summary>
    private IntPtr _ptr;
    private readonly IntPtr _eng;

    internal GeomStepProducts(IntPtr ptr, IntPtr eng)
    {
        _ptr = ptr;
        // The engagement handle is not freed here; it is handed out only while the bundle pointer
        // is still held.
        _eng = eng;
    }

    /// <summary>The engagement bundle's native handle. It is zero once the bundle has been
    /// released.</summary>
    public IntPtr EngagementHandle =>
        Volatile.Read(ref _ptr) != IntPtr.Zero ? _eng : IntPtr.Zero;

    /// <summary>Reads one block into a new array of <paramref name="size"/> bytes. See
    /// <see cref="FillBytes"/> for the kinds.</summary>
    public byte[] GetBytes(int kind, int size)
    {
        // An empty block never reaches the native copy, but FillBytes still checks the kind and
        // throws if the bundle was released.
        if (size == 0)
        {
            // The kind is still validated for an empty block.
            FillBytes(kind, 0, Array.Empty<byte>());
            return Array.Empty<byte>();
        }
        byte[] dst = new byte[size];
        FillBytes(kind, size, dst);
        return dst;
    }

    /// <summary>
    /// Copies <paramref name="size"/> bytes of one block into <paramref name="dst"/>, which must
    /// hold at least that many bytes. <paramref name="kind"/> lies from 0 to 2: 0 is the
    /// substraction block and 2 is the contour block.
    /// </summary>
    public void FillBytes(int kind, int size, byte[] dst)
    {
        if (kind < 0 || kind > 2)
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown block kind.");
        if (size < 0)
            throw new ArgumentOutOfRangeException(nameof(size), size, "Negative block size.");
        // Read once so the null check and the native call use the same pointer.
        IntPtr ptr = Volatile.Read(ref _ptr);
        if (ptr == IntPtr.Zero)
            throw new ObjectDisposedException(nameof(GeomStepProducts), "The products bundle has been released.");
        ArgumentNullException.ThrowIfNull(dst);
        if (dst.Length < size)
            throw new ArgumentException(
                $"Destination holds {dst.Length} bytes; the kind {kind} block needs {size}",
                nameof(dst));
        // A zero-size copy needs no native call; the checks above have already run.
        if (size == 0) return;
        int got = NativeMethods.GeomStepGetBytes(ptr, kind, dst, size);
        // Keeps this object reachable until the copy returns, so the finalizer cannot delete the
        // bundle while native code reads it.
        GC.KeepAlive(this);
        // A short copy is an error rather than a partial result, since the caller sized the block
        // from the step's answer.
        if (got != size)
            throw new InvalidOperationException(
                $"The bundle copied {got} bytes of its kind {kind} block, expected {size} bytes.");
    }

    /// <summary>Releases the native bundle.</summary>
    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }

    ~GeomStepProducts() => Release();

    private void Release()
    {
        // Exchange makes the delete happen at most once across Dispose, the finalizer and
        // concurrent callers.
        IntPtr ptr = Interlocked.Exchange(ref _ptr, IntPtr.Zero);
        if (ptr != IntPtr.Zero)
            NativeMethods.GeomStepDelete(ptr);
    }
}
