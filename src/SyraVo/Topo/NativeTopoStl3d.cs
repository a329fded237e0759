using System.Runtime.InteropServices;

namespace SyraVo.Topo
{
    /// <summary>
    /// A mesh copied to the native heap for the cached-triangle builders (an stl3d object).
    /// </summary>
    public class NativeTopoStl3d : IDisposable
    {
        [DllImport("core.dll", EntryPoint = "stl3d__new_by_copy_array")]
        private static extern unsafe nint stl3d__new_by_copy_array(tri3d_t* data, long size);

        [DllImport("core.dll", EntryPoint = "stl3d__delete")]
        private static extern void stl3d__delete(nint stl);

        private nint topoStlPtr;

        public nint TopoStlPtr => topoStlPtr;

        public unsafe NativeTopoStl3d(Stl stl)
        {
            ReadOnlySpan<tri3d_t> span = CollectionsMarshal.AsSpan(stl.Tris);
            fixed (tri3d_t* p = span)
                topoStlPtr = stl3d__new_by_copy_array(p, span.Length);
        }

        /// <summary>Frees the native copy once, also from the finalizer.</summary>
        protected virtual void Dispose(bool disposing)
        {
            nint p = Interlocked.Exchange(ref topoStlPtr, 0);
            if (p != 0) stl3d__delete(p);
        }

        ~NativeTopoStl3d() => Dispose(false);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// The mesh for linear sweeps, built for a fraction tolerance; the stand-in core keeps the
    /// same plain copy.
    /// </summary>
    public class NativeTopoStl3wfr : NativeTopoStl3d
    {
        public NativeTopoStl3wfr(Stl stl, double fractionTolerance) : base(stl) { }
    }
}
