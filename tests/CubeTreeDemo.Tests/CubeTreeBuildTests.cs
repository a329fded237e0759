/*
 * Builds small CubeTrees from box meshes and checks what the builder returns: defect lists for
 * open meshes, progress messages per layer, cancellation, the validation of ReferenceSize_mm,
 * extents, the equivalent triangle and STL forms, and how each of these behaves once the tree is
 * disposed. CbtrKit is shared with the colour and cache tests, which build their trees through it.
 */
using Hi.Common.Messages;
using Hi.Disp;
using SyraVo;
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

/// <summary>Small trees built without the licence-checked constructor, and what the tests read from them.</summary>
static class CbtrKit
{
    /// <summary>
    /// Builds a tree over the box (0,0,0)-(1,1,zTop) at cell width w, with no progress sink; the
    /// defect list is thrown away.
    /// </summary>
    public static CubeTree Tree(double w = 0.25, double zTop = 1) =>
        CubeTree.NewWithDefectInfos(new Stl(new box3d_t(0, 0, 0, 1, 1, zTop)), w, CancellationToken.None, null).CubeTree;

    /// <summary>
    /// Each call gives a fresh name in the temp folder, because a GUID in "N" form adds 32 hex
    /// digits.
    /// </summary>
    public static string TempFile() => Path.Combine(Path.GetTempPath(), $"cbtr4-{Guid.NewGuid():N}.cbtr");

    /// <summary>The distinct colours of an rgb facet array.</summary>
    public static vec3d_t[] Colours(double[] a) =>
        Enumerable.Range(0, a.Length / 15).Select(i => new vec3d_t(a[i * 15], a[i * 15 + 1], a[i * 15 + 2])).Distinct().ToArray();

    /// <summary>
    /// Reported messages are collected under a lock on the list; the cast means any IMessage that
    /// is not a Message throws InvalidCastException.
    /// </summary>
    public sealed class Sink : IProgress<IMessage>
    {
        public readonly List<Message> Items = new();
        public void Report(IMessage value) { lock (Items) Items.Add((Message)value); }
    }
}

/// <summary>
/// The unit box at 0.25 has 4 cells per edge, so each face has 16 squares of two triangles, 192
/// facets in all.
/// </summary>
public class CubeTreeBuildTests
{
    // Facet 0 of the unit box: (0,0,0), (0,0,1), (0,1,1) on the face x = 0.
    static Stl OpenBox() { var s = new Stl(box3d_t.UnitBox); s.Tris.RemoveAt(0); return s; }

    [Fact]
    public void ClosedMeshGivesATreeWithoutDefectsAndReportsEveryLayer()
    {
        var sink = new CbtrKit.Sink();
        var (tree, defects) = CubeTree.NewWithDefectInfos(new Stl(box3d_t.UnitBox), 0.25, CancellationToken.None, sink);
        using (tree)
        {
            Assert.Empty(defects);
            Assert.Equal(0.25, tree.Resolution);
            // 6 faces × 16 squares × 2 triangles = 192.
            Assert.Equal(6 * 16 * 2, tree.GetTris().Count);
            Assert.All(sink.Items, m => Assert.Equal(("SystemProgress", nameof(CubeTree.NewWithDefectInfos)), (m.Kind, m.Key)));
            // A cell width of 0.25 on a unit box gives four layers, and one message is reported
            // for each.
            Assert.Equal(new[] { "1/4", "2/4", "3/4", "4/4" }, sink.Items.Select(m => m.Text));
        }
    }

    [Fact]
    public void ATreeRebuiltFromAnotherTreesSurfaceHasNoDefectsAndTheSameFacets()
    {
        // The bounds are not multiples of the cell width, so the first tree's surface differs from
        // the input box; rebuilding from that surface must be closed and must keep its facet
        // count.
        using var first = CubeTree.NewWithDefectInfos(new Stl(new box3d_t(1.1, -0.7, 2, 2.35, 0.1, 2.55)), 0.1, CancellationToken.None, null).CubeTree;
        var surface = first.ToStl();
        var (second, defects) = CubeTree.NewWithDefectInfos(surface, 0.1, CancellationToken.None, null);
        using (second)
        {
            Assert.Empty(defects);
            Assert.Equal(surface.Tris.Count, second.GetTris().Count);
        }
    }

    [Fact]
    public void OpenMeshGivesCellDefectNodesHoldingTheOpenEdgesAndCallsOnDefectForEach()
    {
        // OpenBox removes this same facet, so its three corners are the ends of the open edges.
        var missing = new Stl(box3d_t.UnitBox).Tris[0];
        var seen = new List<CubeTree.DefectNodeInfo>();
        using var stl = new NativeStl(OpenBox());
        // seen.Add is the per-defect callback, and the sequence it collects must equal the
        // returned list.
        var (tree, defects) = CubeTree.NewWithDefectInfos(stl, 0.25, CancellationToken.None, null, seen.Add);
        using (tree)
        {
            Assert.NotEmpty(defects);
            Assert.Equal(defects, seen);
            var corners = new[] { missing.P0, missing.P1, missing.P2 };
            foreach (var d in defects)
            {
                // Halving from the unit box, 1 → 0.5 → 0.25, so level 2 is a cell of width 0.25.
                Assert.Equal(2, d.Level);
                Assert.Equal(new vec3d_t(0.25, 0.25, 0.25), d.Box.Max - d.Box.Min);
                Assert.NotEmpty(d.TriWireInfos);
                foreach (var w in d.TriWireInfos)
                {
                    var ends = new[] { w.Tri.P0, w.Tri.P1, w.Tri.P2 };
                    // EdgeIndex i names the edge from vertex i to vertex (i+1) mod 3, and both of
                    // its ends must be corners of the removed facet.
                    Assert.Contains(ends[w.EdgeIndex], corners);
                    Assert.Contains(ends[(w.EdgeIndex + 1) % 3], corners);
                }
            }
            // The boxes cover the three open edges.
            for (int e = 0; e < 3; e++)
                for (double f = 0; f <= 1; f += 0.05)
                {
                    // Points are sampled at steps of 0.05 along each open edge, and each point
                    // must fall inside some defect box.
                    var p = corners[e] + (corners[(e + 1) % 3] - corners[e]) * f;
                    Assert.Contains(defects, d => p.x >= d.Box.Min.x && p.x <= d.Box.Max.x && p.y >= d.Box.Min.y
                        && p.y <= d.Box.Max.y && p.z >= d.Box.Min.z && p.z <= d.Box.Max.z);
                }
        }
    }

    [Fact]
    public void CancelledTokenEndsInOperationCanceled()
    {
        // The same source is reused, so the second pass starts with the token already cancelled.
        using var cts = new CancellationTokenSource();
        // Cancelled from the first layer's report, then already cancelled before the build.
        for (int i = 0; i < 2; i++)
            Assert.ThrowsAny<OperationCanceledException>(() =>
                CubeTree.NewWithDefectInfos(new Stl(box3d_t.UnitBox), 0.25, cts.Token, new OnReport(m => cts.Cancel())));
    }

    /// <summary>
    /// Adapts a lambda to IProgress so the test can cancel from inside a report.
    /// </summary>
    sealed class OnReport(Action<IMessage> a) : IProgress<IMessage> { public void Report(IMessage v) => a(v); }

    [Theory]
    [InlineData(double.NaN, false)]
    [InlineData(double.PositiveInfinity, false)]
    [InlineData(0.0, false)]
    [InlineData(-1.0, false)]
    [InlineData(-1.0, true)]
    public void ReferenceSizeRefusesNonFiniteOrNonPositiveValuesEvenWhenDisposed(double value, bool disposed)
    {
        using var tree = CbtrKit.Tree();
        if (disposed) tree.Dispose();
        // NaN, infinity, zero and negative values all throw, even after disposal, and the stored
        // value is left as it was: 1.0 while live, 0.0 once disposed.
        Assert.Throws<ArgumentOutOfRangeException>(() => tree.ReferenceSize_mm = value);
        Assert.Equal(disposed ? 0.0 : 1.0, tree.ReferenceSize_mm);
    }

    [Fact]
    public void ExpandToBox3dMergesTheTreeExtentIntoTheGivenBox()
    {
        using var tree = CbtrKit.Tree(0.25, 0.75);
        var box = new box3d_t(2, 2, 0.5, 3, 3, 0.6);
        // The tree extent (0,0,0)-(1,1,0.75) merged with (2,2,0.5)-(3,3,0.6) gives
        // (0,0,0)-(3,3,0.75).
        tree.ExpandToBox3d(ref box);
        Assert.Equal(new box3d_t(0, 0, 0, 3, 3, 0.75), box);
    }

    [Fact]
    public void RgbTrisOverloadsAgreeAndOnlyTheBalancedOneCountsSurfaceCells()
    {
        using var tree = CbtrKit.Tree();
        var a = tree.GetRgbTrisNativeArray();
        var b = tree.GetRgbTrisNativeArray(0, false);
        var c = tree.GetRgbTrisNativeArray(0, false, out var unbalanced);
        var d = tree.GetRgbTrisNativeArray(0, true, out var stats);
        // Each facet takes 15 doubles, and Colours reads the first three of each as the colour;
        // 192 facets give 2880.
        Assert.Equal(192 * 15, a.Length);
        Assert.Equal(a, b); Assert.Equal(a, c); Assert.Equal(a, d);
        Assert.Equal(new[] { new vec3d_t(1, 1, 1) }, CbtrKit.Colours(a));
        Assert.Equal(default, unbalanced);
        // The tree has 4³ = 64 cells and an interior of 2³ = 8, which leaves 56 surface cells;
        // only the balanced call fills the stats.
        Assert.Equal(new CubeTreeBalanceStats { SurfaceCells = 64 - 8 }, stats);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TrisAgreeWithAndWithoutBalancingAndToStlRebuildsEveryNormal(bool balance)
    {
        using var tree = CbtrKit.Tree();
        // With or without balancing, the Try forms succeed and give the same triangles as GetTris,
        // and the STL holds those triangles with their normals rebuilt.
        Assert.True(tree.TryToStl(0, balance, out var stl));
        Assert.True(tree.TryGetTris(0, balance, out var tris));
        Assert.Equal(tree.GetTris(), tris);
        Assert.Equal(tris.Select(t => t.GetNormalRebuilt()), stl!.Tris);
        Assert.Equal(stl.Tris, (balance ? tree.ToStl(0, true) : tree.ToStl()).Tris);
    }

    [Fact]
    public void OnADisposedTreeTheTryFormsSayFalseAndTheOthersGiveNothing()
    {
        // After disposal the Try forms return false with null outputs, ToStl gives an empty mesh,
        // the rgb array is null and Resolution is 0.
        var tree = CbtrKit.Tree();
        tree.Dispose();
        Assert.False(tree.TryGetTris(0, out var t1));
        Assert.False(tree.TryGetTris(0, true, out var t2));
        Assert.False(tree.TryToStl(0, out var s1));
        Assert.False(tree.TryToStl(0, true, out var s2));
        Assert.Null(t1); Assert.Null(t2); Assert.Null(s1); Assert.Null(s2);
        Assert.Empty(tree.ToStl().Tris);
        Assert.Null(tree.GetRgbTrisNativeArray(0, true, out _));
        Assert.Equal(0.0, tree.Resolution);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DisplayDrawsTheNativeTreeAndRestoresColourAndSparkleRate(bool disposed)
    {
        var tree = CbtrKit.Tree();
        // The pointer is captured before disposal so the drawn entry can be compared with it.
        var ptr = tree.CubetreePtr;
        if (disposed) tree.Dispose();
        // Display must leave the bind's colour and sparkle rate as it found them, whether it drew
        // or not.
        var bind = new Bind { Rgb = new vec3d_t(0.2, 0.3, 0.4), SparkleRate = 0.5f };
        tree.Display(bind);
        Assert.Equal(disposed ? Array.Empty<IntPtr>() : new[] { ptr }, bind.Drawn.Select(d => d.Native));
        Assert.Equal(new vec3d_t(0.2, 0.3, 0.4), bind.Rgb);
        Assert.Equal(0.5f, bind.SparkleRate);
        tree.Dispose();
    }
}

/// <summary>
/// Tests in the same xUnit collection do not run in parallel with one another.
/// </summary>
[Collection("Display")]
public class CubeTreeDefectDisplayTests
{
    [Fact]
    public void DefectListFeedsTheConstructionDefectDisplayee()
    {
        var open = new Stl(box3d_t.UnitBox);
        open.Tris.RemoveAt(0);
        // The tree is disposed straight away; the defect list stays usable for the displayee on
        // its own.
        var (tree, defects) = CubeTree.NewWithDefectInfos(open, 0.25, CancellationToken.None, null);
        tree.Dispose();
        using var shown = new ConstructionDefectDisplayee(defects);
        var box = box3d_t.ReversedPoleBox;
        shown.ExpandToBox3d(ref box);
        // The displayee's extent is the union of every defect box, starting from the reversed
        // (empty) box.
        Assert.Equal(defects.Aggregate(box3d_t.ReversedPoleBox, (b, d) => b.Expanded(d.Box)), box);
        var bind = new Bind();
        shown.Display(bind);
        // There is one flag per defect, placed at the box centre, which is read from the
        // translation entries 12–14 of its model matrix.
        Assert.Equal(defects.Select(d => d.Box.Center), bind.Drawn.Where(d => d.Kind == "flag").Select(d => new vec3d_t(d.Model.m[12], d.Model.m[13], d.Model.m[14])));
        // There is one pickable line draw, with a non-zero PickID, for each open-edge wire of
        // every defect.
        Assert.Equal(defects.Sum(d => d.TriWireInfos.Count), bind.Drawn.Count(d => d.Kind == "lines" && d.PickID != 0));
    }
}
