using System.Reflection;
using System.Runtime.InteropServices;
using Hi.Machining;
using SyraVo;
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

public class SweptableTests
{
    internal static Stl Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
        new(new box3d_t(x0, y0, z0, x1, y1, z1));

    internal static box3d_t BoxOf(IExpandToBox3d x)
    {
        var b = box3d_t.ReversedPoleBox;
        x.ExpandToBox3d(ref b);
        return b;
    }

    internal static void SameBox(box3d_t want, box3d_t got)
    {
        Assert.Equal(new[] { want.Min.x, want.Min.y, want.Min.z, want.Max.x, want.Max.y, want.Max.z },
            new[] { got.Min.x, got.Min.y, got.Min.z, got.Max.x, got.Max.y, got.Max.z });
    }

    internal static CubeTree UnitTree() =>
        CubeTree.NewWithDefectInfos(new Stl(box3d_t.UnitBox), 0.25, CancellationToken.None, null).CubeTree;

    static readonly mat4d_t Moved = new(new vec3d_t(2, 0, 0));

    // The native table the sweptable holds (0 once released).
    static nint TableHandle(Sweptable s)
    {
        // Reads the private field _nativeSweptable and its private GetHandle by name, so renaming
        // either one breaks this helper.
        var holder = typeof(Sweptable).GetField("_nativeSweptable", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(s)!;
        return (nint)holder.GetType().GetMethod("GetHandle", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(holder, null)!;
    }

    [Fact]
    public void SweepsCoverTheMeshAtBothPosesAndTheStationarySweepItsPoseOnly()
    {
        using var s = new Sweptable(new Stl(box3d_t.UnitBox), 1e-3);
        using var swept = s.Sweep(mat4d_t.Idt, Moved);
        using var still = s.Sweep(Moved, 1e-3);
        // The unit box moving from x 0..1 to x 2..3 sweeps across x 0..3. The stationary sweep
        // covers only the end pose.
        SameBox(new box3d_t(0, 0, 0, 3, 1, 1), BoxOf(swept!));
        SameBox(new box3d_t(2, 0, 0, 3, 1, 1), BoxOf(still!));
    }

    [Fact]
    public void ARotatingSweepTurnsTheMeshRatherThanShrinkingIt()
    {
        using var s = new Sweptable(new Stl(box3d_t.UnitBox), 1e-3);
        using var turned = s.Sweep(mat4d_t.Idt, new mat4d_t(new AxisAngle4d(new vec3d_t(0, 0, 1), Math.PI / 2)));
        var box = BoxOf(turned!);
        // The far corner (1, 1, 0) passes through (0, sqrt 2, 0) half way.
        Assert.InRange(box.Max.y, Math.Sqrt(2) - 0.02, Math.Sqrt(2) + 1e-9);
        // At the end of the turn, the corner (1, 1, 0) sits at (-1, 1, 0).
        Assert.Equal(-1, box.Min.x, 1e-9);
    }

    [Fact]
    public void GetSweptableRebuildsTheTopologyMeshOnlyForANewTolerance()
    {
        using var s = new Sweptable(new Stl(box3d_t.UnitBox), 1e-3);
        var first = s.NativeTopoStl3wfr!;
        // The same tolerance hands back this instance and keeps its mesh.
        Assert.Same(s, s.GetSweptable(1e-3));
        Assert.Same(first, s.NativeTopoStl3wfr);
        s.GetSweptable(2e-3);
        Assert.NotSame(first, s.NativeTopoStl3wfr);
        Assert.NotEqual(0, s.NativeTopoStl3wfr!.TopoStlPtr);
        Assert.Equal(0, first.TopoStlPtr); // the old mesh is freed
    }

    [Fact]
    public void PinsDeferTheReleaseToTheLastUnpin()
    {
        var s = new Sweptable(new Stl(box3d_t.UnitBox), 1e-3);
        Assert.True(s.TryPin());
        Assert.True(s.TryPin());
        s.Dispose();
        // Once disposed, no new pin is granted, but the two existing pins still hold the table.
        Assert.False(s.TryPin());
        s.Unpin();
        // After the first unpin one pin remains, so the table is still held.
        Assert.NotEqual(0, s.PinnedTableHandle);
        s.Unpin();
        Assert.Equal(0, TableHandle(s));
        // Unpinning more often than pinned throws.
        Assert.Throws<InvalidOperationException>(s.Unpin);
    }

    [Fact]
    public void DisposeWithoutPinsReleasesAtOnceAndLaterCallsDoNothing()
    {
        var s = new Sweptable(new Stl(box3d_t.UnitBox), 1e-3);
        var wfr = s.NativeTopoStl3wfr;
        s.Dispose();
        Assert.Equal(0, TableHandle(s));
        Assert.Null(s.Sweep(mat4d_t.Idt, Moved));
        Assert.Null(s.Sweep(Moved, 1e-3));
        // After release, a new tolerance does not rebuild the mesh.
        Assert.Same(wfr, s.GetSweptable(5e-3).NativeTopoStl3wfr);
        // A released sweptable leaves the box untouched, so it stays reversed.
        Assert.Equal(box3d_t.ReversedPoleBox.Min.x, BoxOf(s).Min.x);
        s.Dispose();
    }

    [Fact]
    public void NativeReplicaCountFollowsTheLiveCachedTrisAndIsZeroOnceReleased()
    {
        var s = new Sweptable(new Stl(box3d_t.UnitBox), 1e-3);
        Assert.Equal(0, s.NativeReplicaCount);
        var a = s.Sweep(mat4d_t.Idt, Moved)!;
        using var b = s.Sweep(Moved, 1e-3)!;
        Assert.Equal(2, s.NativeReplicaCount);
        a.Dispose();
        Assert.Equal(1, s.NativeReplicaCount);
        s.Dispose(); // b keeps the native table until it goes
        Assert.Equal(0, s.NativeReplicaCount);
        SameBox(new box3d_t(2, 0, 0, 3, 1, 1), BoxOf(b));
    }

    // Records the tolerance it is asked for and hands out a real sweptable.
    sealed class Recorder(Sweptable inner) : IGetSweptable
    {
        public List<double> Asked { get; } = new();
        public Sweptable GetSweptable(double t) { Asked.Add(t); return inner.GetSweptable(t); }
    }

    /// <summary>
    /// In this data, with tol 0 the tolerance asked for is 1e-4 of the width, or 1e-4 of the tree's
    /// 0.25 resolution when the width is also 0. A non-zero tol is asked for as it is.
    /// </summary>
    [Theory]
    [InlineData(false, 0, 0, 0.25e-4)]
    [InlineData(false, 2, 0, 2e-4)]
    [InlineData(false, 0, 7e-3, 7e-3)]
    [InlineData(true, 0, 0, 0.25e-4)]
    [InlineData(true, 2, 0, 2e-4)]
    [InlineData(true, 0, 7e-3, 7e-3)]
    public void SweepingRemovalAndAdditionTakeTheirDefaultsThenMeetTheLicence(bool add, double width, double tol, double asked)
    {
        using var tree = UnitTree();
        using var s = new Sweptable(Box(0, 0, 0, 0.25, 1, 1), 1e-3);
        var rec = new Recorder(s);
        var e = Assert.Throws<UnauthorizedAccessException>(() =>
        {
            if (add) tree.AddBySweepingVolume(rec, mat4d_t.Idt, Moved, width, tol);
            else tree.RemoveBySweepingVolume(rec, mat4d_t.Idt, Moved, width, tol);
        });
        Assert.StartsWith(CubeTree.LicenseText(), e.Message);
        Assert.Equal(asked, Assert.Single(rec.Asked), 15);
        Assert.Equal(0, s.NativeReplicaCount); // the swept core was disposed
    }

    [DllImport("core.dll")]
    static extern nint cube_tree__substract_by_cached_tris(nint tree, nint cachedTris, double width, bool contours, bool aggressive);

    [Fact]
    public void TheSweptCachedTrisCutsTheTreeAlongTheWholeMove()
    {
        using var tree = UnitTree();
        using var s = new Sweptable(Box(0, -1, -1, 0.25, 2, 2), 1e-3);
        // From x in [0, 0.25] to [0.5, 0.75]: the cells centred at 0.125, 0.375, 0.625 go; at the
        // end pose alone only the one at 0.625 would.
        using var core = s.Sweep(mat4d_t.Idt, new mat4d_t(new vec3d_t(0.5, 0, 0)))!;
        using var cut = new UnmanagedSubstraction(
            cube_tree__substract_by_cached_tris(tree.CubetreePtr, core.CachedTrisPtr, tree.Resolution, true, false));
        Assert.True(cut.IsTouched);
        Assert.True(cut.ContactContoursArea > 0);
        // The cutter spans y and z beyond the tree, so the swept cells remove whole slabs and only
        // x 0.75..1 remains.
        SameBox(new box3d_t(0.75, 0, 0, 1, 1, 1), BoxOf(tree));
    }
}
