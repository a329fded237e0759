using System.Runtime.InteropServices;
using SyraVo;
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

/// <summary>Small trees for the subtract and add tests: unit boxes on a 0.25 grid, built without a licence.</summary>
static class SmallCubeTrees
{
    /// <summary>
    /// Concatenates the triangles of every box into one mesh, without merging shared faces.
    /// </summary>
    public static Stl Mesh(params box3d_t[] boxes) => new(boxes.SelectMany(b => new Stl(b).Tris).ToList());

    public static CubeTree Of(params box3d_t[] boxes) => Of(Mesh(boxes));

    /// <summary>
    /// At 0.25, the unit box becomes 4x4x4 cells. Its surface is 6 faces × 16 squares × 2 triangles
    /// = 192 triangles.
    /// </summary>
    public static CubeTree Of(Stl stl) => CubeTree.NewWithDefectInfos(stl, 0.25, CancellationToken.None, null).CubeTree;

    public static box3d_t Box(IExpandToBox3d x)
    {
        var box = box3d_t.ReversedPoleBox;
        x.ExpandToBox3d(ref box);
        return box;
    }

    /// <summary>Collects messages as they are reported (Progress&lt;T&gt; would post them later).</summary>
    public sealed class Sink : IProgress<Hi.Common.Messages.IMessage>
    {
        public readonly List<Hi.Common.Messages.Message> Got = new();
        public void Report(Hi.Common.Messages.IMessage m) { lock (Got) Got.Add((Hi.Common.Messages.Message)m); }
    }
}

public class SubtractAddTests
{
    // Behind the licence check: the core's own subtract and add, wrapped in the project's results.
    [DllImport("core.dll")]
    static extern nint cube_tree__substract_by_stl3d(nint tree, nint cutter, double width, bool contours, bool aggressive);
    [DllImport("core.dll")]
    static extern nint cube_tree__add_by_stl3d(nint tree, nint adder, double width, bool contours, bool aggressive);

    /// <summary>
    /// Calls the core directly with width 0. The cutter mesh is disposed when Cut returns, and the
    /// result is read after that.
    /// </summary>
    static UnmanagedSubstraction Cut(CubeTree tree, Stl cutter, bool contours = true, bool aggressive = false)
    {
        using var stl = new NativeStl(cutter);
        return new UnmanagedSubstraction(cube_tree__substract_by_stl3d(tree.CubetreePtr, stl.StlPtr, 0, contours, aggressive));
    }

    static readonly box3d_t Unit = box3d_t.UnitBox;

    [Theory]
    [InlineData("stl", false)]
    [InlineData("cachedTris", false)]
    [InlineData("stickConvex", false)]
    [InlineData("cacheOfCachedTris", false)]
    [InlineData("cacheOfStickConvex", false)]
    [InlineData("stl", true)]
    [InlineData("cachedTris", true)]
    [InlineData("cacheOfCachedTris", true)]
    [InlineData("withDefectInfos", true)]
    public void EverySubstractAndAddEndsAtTheLicenceAndLeavesTheTree(string route, bool add)
    {
        using var tree = SmallCubeTrees.Of(Unit);
        using var operand = new NativeStl(new Stl(new box3d_t(0.5, 0.5, 0.5, 1.5, 1.5, 1.5)));
        var cache = new GeomBoolCache(route == "cacheOfStickConvex" ? GeomBoolCacheEnum.StickConvex : GeomBoolCacheEnum.CachedTris);
        // One call per overload. Null operands still reach the licence refusal, so that refusal
        // comes before any operand check.
        Action call = (route, add) switch
        {
            ("stl", false) => () => tree.Substract(operand, 0, true),
            ("cachedTris", false) => () => tree.Substract((CachedTris)null, 0, true),
            ("stickConvex", false) => () => tree.Substract((InitStickConvex)null, mat4d_t.Idt, 0, true),
            (_, false) => () => tree.Substract(cache, true),
            ("stl", true) => () => tree.Add(operand, 0, true),
            ("cachedTris", true) => () => tree.Add((CachedTris)null, 0, true),
            ("cacheOfCachedTris", true) => () => tree.Add(cache, true),
            _ => () => tree.AddWithDefectInfos(operand, 0, _ => throw new InvalidOperationException(), true),
        };
        var e = Assert.Throws<UnauthorizedAccessException>(call);
        // Add is refused first for want of a cube tree session, Substract by the remaining steps.
        Assert.Equal(CubeTree.LicenseText() + (add ? " support cubetree" : ""), e.Message);
        Assert.Equal(Unit, SmallCubeTrees.Box(tree));
        // The tree is unchanged: still 192 triangles, as built.
        Assert.Equal(192, tree.GetTris().Count);
    }

    [Fact]
    public void ACacheOfAKindWithNoRouteIsNotImplemented()
    {
        using var tree = SmallCubeTrees.Of(Unit);
        // (GeomBoolCacheEnum)4 stands for a cache kind that Substract has no route for.
        Assert.Throws<NotImplementedException>(() => tree.Substract(new GeomBoolCache((GeomBoolCacheEnum)4)));
        // Add routes only cached tris.
        Assert.Throws<NotImplementedException>(() => tree.Add(new GeomBoolCache(GeomBoolCacheEnum.StickConvex)));
    }

    [Fact]
    public void AnOverlappingCutterCarvesTheCornerAndReportsItsContactFaces()
    {
        using var tree = SmallCubeTrees.Of(Unit);
        // CubeTree.TestSimpleRemove's cutter: the unit box moved by 0.6 takes the 2x2x2 corner cells.
        using var cut = Cut(tree, new Stl(Unit).Transform(new mat4d_t(new vec3d_t(0.6, 0.6, 0.6))));
        Assert.True(cut.IsTouched);
        // The corner block meets the rest on three inner faces of 2x2 squares each.
        Assert.Equal(12, cut.ContactContours.Count);
        Assert.All(cut.ContactContours, c =>
        {
            Assert.Equal(4, c.Count);
            Assert.Contains(Enumerable.Range(0, 3), a => c.All(p => p[a] == 0.5));
        });
        Assert.Equal(12 * 0.0625, cut.ContactContoursArea, 12);
        // The result's box is the removed corner block [0.5, 1]^3.
        Assert.Equal(new box3d_t(0.5, 0.5, 0.5, 1, 1, 1), SmallCubeTrees.Box(cut));
        var copy = new Substraction(cut);
        Assert.Equal((true, cut.ContactContoursArea, cut.ContactContours),
            (copy.IsTouched, copy.ContactContoursArea, copy.ContactContours));
        // The cut shows: the far corner is gone and the floor of the notch faces +x at x = 0.5.
        var tris = tree.GetTris();
        var corner = new vec3d_t(1, 1, 1);
        Assert.DoesNotContain(tris, t => t.P0.Equals(corner) || t.P1.Equals(corner) || t.P2.Equals(corner));
        // Four 0.25 squares, each split into two triangles.
        Assert.Equal(8, tris.Count(t => t.P0.x == 0.5 && t.P1.x == 0.5 && t.P2.x == 0.5 && t.Normal.x == 1));
        Assert.Equal(Unit, SmallCubeTrees.Box(tree));
    }

    [Theory]
    [InlineData(false, false, 0)]   // contours only when asked for
    [InlineData(true, false, 12)]   // cells whose centre is inside: 2x2x2
    [InlineData(true, true, 27)]    // aggressive: any corner inside, 3x3x3
    public void ContoursComeOnlyWhenAskedAndAnAggressiveCutTakesCellsByAnyCorner(bool contours, bool aggressive, int faces)
    {
        using var tree = SmallCubeTrees.Of(Unit);
        // Cell centres at 0.625 and 0.875 lie inside [0.4, 1.4] but 0.375 does not, which gives
        // 2x2x2 cells. Aggressively, the cell [0.25, 0.5] also goes, because its corner at 0.5 is
        // inside, which gives 3x3x3. 27 contours = 3 faces × 9, and 18 triangles = 9 squares × 2.
        using var cut = Cut(tree, new Stl(new box3d_t(0.4, 0.4, 0.4, 1.4, 1.4, 1.4)), contours, aggressive);
        Assert.True(cut.IsTouched);
        Assert.Equal(faces, cut.ContactContours.Count);
        Assert.Equal(faces * 0.0625, cut.ContactContoursArea, 12);
        // The notch's floor faces +x: 2x2 squares at x = 0.5, or 3x3 at x = 0.25 when aggressive.
        var x = aggressive ? 0.25 : 0.5;
        Assert.Equal(aggressive ? 18 : 8, tree.GetTris().Count(t => t.P0.x == x && t.P1.x == x && t.P2.x == x && t.Normal.x == 1));
    }

    [Fact]
    public void AMissingCutterTouchesNothingAndADisposedResultKeepsOnlyWhatWasRead()
    {
        using var tree = SmallCubeTrees.Of(Unit);
        // The cutter lies wholly outside the tree's unit box.
        var miss = Cut(tree, new Stl(new box3d_t(2, 2, 2, 3, 3, 3)));
        Assert.False(miss.IsTouched);
        Assert.Empty(miss.ContactContours);
        Assert.Equal(0, miss.ContactContoursArea);
        Assert.Equal(192, tree.GetTris().Count);
        miss.Dispose();
        // The contours and area read before Dispose stay available. IsTouched is not kept, so it
        // throws once the result is disposed.
        Assert.Empty(miss.ContactContours);
        Assert.Equal(0, miss.ContactContoursArea);
        Assert.Throws<ObjectDisposedException>(() => miss.IsTouched);
        miss.Dispose();   // a second Dispose is harmless

        var unread = Cut(tree, new Stl(new box3d_t(0.5, 0.5, 0.5, 1.5, 1.5, 1.5)));
        unread.Dispose();
        // Nothing was read before Dispose, so every accessor throws.
        Assert.Throws<ObjectDisposedException>(() => unread.ContactContours);
        Assert.Throws<ObjectDisposedException>(() => unread.ContactContoursArea);
        Assert.Throws<ObjectDisposedException>(() => SmallCubeTrees.Box(unread));
        Assert.Throws<ObjectDisposedException>(() => new Substraction(unread));
    }

    [Fact]
    public void AnAddedBoxGrowsTheTreeAlongTheSharedFace()
    {
        using var tree = SmallCubeTrees.Of(Unit);
        // Not under using, so that the explicit Dispose further down can be checked.
        var adder = new NativeStl(new Stl(new box3d_t(1, 0, 0, 1.5, 1, 1)));
        using (var add = new UnmanagedAddition(cube_tree__add_by_stl3d(tree.CubetreePtr, adder.StlPtr, 0, true, false)))
        {
            Assert.True(add.IsTouched);
            // The 4x4 cells of the shared x = 1 face, each of area 0.0625, for a total of 1.0.
            Assert.Equal(16, add.ContactContours.Count);
            Assert.All(add.ContactContours.SelectMany(c => c), p => Assert.Equal(1, p.x));
            Assert.Equal(1.0, add.ContactContoursArea, 12);
            Assert.Equal(new box3d_t(1, 0, 0, 1, 1, 1), SmallCubeTrees.Box(add));
        }
        // Two 4x4 end faces give 32 squares, and each pair of 6x4 sides gives 48; every square is
        // two triangles.
        Assert.Equal(new box3d_t(0, 0, 0, 1.5, 1, 1), SmallCubeTrees.Box(tree));
        Assert.Equal(2 * (32 + 48 + 48), tree.GetTris().Count);   // a 6x4x4 block's faces
        // throw_if_null's rule (a zero StlPtr counts as disposed) rests on Dispose zeroing the pointer;
        // Add itself cannot reach it here, as the session check comes first.
        adder.Dispose();
        Assert.Equal(0, adder.StlPtr);
        // With a zero mesh pointer the core adds nothing and the tree keeps its box.
        using var none = new UnmanagedAddition(cube_tree__add_by_stl3d(tree.CubetreePtr, adder.StlPtr, 0, true, false));
        Assert.False(none.IsTouched);
        Assert.Equal(new box3d_t(0, 0, 0, 1.5, 1, 1), SmallCubeTrees.Box(tree));
    }

    [Fact]
    public void ADisposedTreeRefusesEditsAndQueriesWithoutThrowing()
    {
        var tree = SmallCubeTrees.Of(Unit);
        tree.Dispose();
        using var stl = new NativeStl(new Stl(Unit));
        // A disposed tree answers with null, empty or false instead of throwing.
        Assert.Null(tree.Substract(stl));
        Assert.Null(tree.Substract(new GeomBoolCache(GeomBoolCacheEnum.CachedTris)));
        Assert.Null(tree.Add(stl));
        var (addition, defects) = tree.AddWithDefectInfos(stl);
        Assert.Null(addition);
        Assert.Empty(defects);
        Assert.Empty(tree.Diff(stl, 1, new Hi.Coloring.RangeColorRule(1, -1), null, out var stats));
        Assert.Equal(default, stats);
        Assert.False(tree.TryRemoveFlyPiece());
        Assert.False(tree.TryContainsInfEdgeCuts(out var contains));
        Assert.False(contains || tree.ContainsInfEdgeCuts());
        Assert.False(tree.TryGetInfEdgeCutsInfo(out var nodes));
        Assert.Null(nodes);
        Assert.Empty(tree.GetInfEdgeCutsInfo());
    }
}
