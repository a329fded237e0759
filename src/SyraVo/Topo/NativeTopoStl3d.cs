namespace SyraVo.Topo
{
    /// <summary>
    /// A mesh copied to the native heap for the cached-triangle builders (an stl3d object).
    /// </summary>
    public class NativeTopoStl3d : IDisposable
    {
        private readonly NativeStl nativeStl;

        public NativeTopoStl3d(Stl stl)
        {
            nativeStl = new NativeStl(stl);
        }

        public nint TopoStlPtr => nativeStl.StlPtr;

        public void Dispose() => nativeStl.Dispose();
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
