/*
 * Builds a CachedTris from a unit-box mesh, either fixed at one pose or swept between two poses in
 * each sweeping mode, and checks the box it merges into, the life of its native handle, and what
 * an out-of-range mode yields. The display test disposes twice and then draws again, so it checks
 * that both the handle and the drawing stop after the first Dispose.
 */
using Hi.Disp;
using SyraVo;
using SyraVo.Topo;
using SyveVan;
using Xunit;
using static CubeTreeDemo.Tests.SweptableTests;

namespace CubeTreeDemo.Tests;

public class CachedTrisTests
{
    /// <summary>
    /// Pre shifts by (0,0,-1) and Cur by (0,2,0), so the unit box lies at (0,0,-1)-(1,1,0) before
    /// the move and at (0,2,0)-(1,3,1) after it.
    /// </summary>
    static readonly mat4d_t Pre = new(new vec3d_t(0, 0, -1)), Cur = new(new vec3d_t(0, 2, 0));

    // -1: stationary at Cur; else the sweeping mode from Pre to Cur.
    [Theory]
    [InlineData(-1)]
    [InlineData((int)CachedTris.SweepingMode.Auto)]
    [InlineData((int)CachedTris.SweepingMode.ForceLinear)]
    [InlineData((int)CachedTris.SweepingMode.ForceNonLinear)]
    public void EachBuilderCoversTheMeshAtItsPosesAndExpandsTheBoxGiven(int mode)
    {
        var stl = new Stl(box3d_t.UnitBox);
        using var topo = new NativeTopoStl3d(stl);
        using var wfr = new NativeTopoStl3wfr(stl, 1e-3);
        using var c = mode < 0
            ? new CachedTris(topo, Cur, 1e-3)
            : new CachedTris(topo, wfr, Pre, Cur, 1e-3, (CachedTris.SweepingMode)mode);
        var box = new box3d_t(5, 5, 5, 6, 6, 6);
        c.ExpandToBox3d(ref box);
        // Fixed at Cur, (0,2,0)-(1,3,1) merged into (5,5,5)-(6,6,6) gives (0,2,0,6,6,6); any sweep
        // also covers Pre's box, which lowers the minimum to (0,0,-1).
        SameBox(mode < 0 ? new box3d_t(0, 2, 0, 6, 6, 6) : new box3d_t(0, 0, -1, 6, 6, 6), box);
    }

    [Fact]
    public void DisplayDrawsTheNativeSetUntilDisposedOnce()
    {
        var stl = new Stl(box3d_t.UnitBox);
        using var topo = new NativeTopoStl3d(stl);
        var c = new CachedTris(topo, Cur, 1e-3);
        // The handle is read before disposal so the drawn entry can be matched to it.
        var ptr = c.CachedTrisPtr;
        Assert.NotEqual(0, ptr);
        var bind = new Bind();
        c.Display(bind);
        Assert.Equal(ptr, Assert.Single(bind.Drawn).Native);

        c.Dispose();
        // The second Dispose must not throw, and the handle must read zero afterwards.
        c.Dispose();
        Assert.Equal(0, c.CachedTrisPtr);
        c.Display(bind);
        // Still one entry: once disposed, Display adds nothing to the bind.
        Assert.Single(bind.Drawn);
        // A minimum x of positive infinity means the disposed instance reports an empty extent.
        Assert.Equal(double.PositiveInfinity, BoxOf(c).Min.x);
    }

    [Fact]
    public void AnUnknownSweepingModeBuildsNothing()
    {
        var stl = new Stl(box3d_t.UnitBox);
        using var topo = new NativeTopoStl3d(stl);
        using var wfr = new NativeTopoStl3wfr(stl, 1e-3);
        // The value 7 lies outside the enum values used above; construction does not throw, but no
        // native set is made.
        using var c = new CachedTris(topo, wfr, Pre, Cur, 1e-3, (CachedTris.SweepingMode)7);
        Assert.Equal(0, c.CachedTrisPtr);
    }

#pragma warning disable CS0612 // LsStl is obsolete
    [Fact]
    public void LsStlIsMadeOverANativeStlAndFreedOnce()
    {
        using var native = new NativeStl(new Stl(box3d_t.UnitBox));
        // LsStl is built over an existing NativeStl, and its own handle must be non-zero.
        var ls = new LsStl(native);
        Assert.NotEqual(0, ls.LsStlPtr);
        ls.Dispose();
        ls.Dispose(); // a second native delete would be a double free
    }
#pragma warning restore CS0612
}
