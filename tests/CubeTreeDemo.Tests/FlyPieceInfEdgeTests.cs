using SyraVo;
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

public class FlyPieceInfEdgeTests
{
    [Fact]
    public void RemovingFlyPiecesKeepsOnlyTheLargerOfTwoSeparateBoxes()
    {
        using var tree = SmallCubeTrees.Of(box3d_t.UnitBox, new box3d_t(2, 0, 0, 2.5, 0.5, 0.5));
        Assert.Equal(new box3d_t(0, 0, 0, 2.5, 1, 1), SmallCubeTrees.Box(tree));
        tree.RemoveFlyPiece();
        Assert.Equal(box3d_t.UnitBox, SmallCubeTrees.Box(tree));
        Assert.Equal(192, tree.GetTris().Count);
        // A tree in one piece keeps it.
        Assert.True(tree.TryRemoveFlyPiece());
        Assert.Equal(192, tree.GetTris().Count);
    }

    // The box [1/16, 15/16]^3 on the 0.25 grid [0, 1]^3; with its -x face left out, the x edges of the
    // first layer of cells run from outside (x = 0) to inside (x = 0.25) crossing no facet.
    [Theory]
    [InlineData(false, 0, 0)]
    [InlineData(true, 16, 36)]   // 16 cells; x edges at y, z in {0.25, 0.5, 0.75}: 6 x 6
    public void InfEdgeCutsOfAMeshWithAMissingFaceFeedTheDisplayee(bool faceMissing, int cells, int edges)
    {
        var stl = new Stl(new box3d_t(0.0625, 0.0625, 0.0625, 0.9375, 0.9375, 0.9375));
        if (faceMissing) stl.Tris.RemoveAll(t => t.P0.x == 0.0625 && t.P1.x == 0.0625 && t.P2.x == 0.0625);
        using var tree = SmallCubeTrees.Of(stl);
        Assert.Equal(faceMissing, tree.ContainsInfEdgeCuts());
        Assert.True(tree.TryContainsInfEdgeCuts(out var contains));
        Assert.Equal(faceMissing, contains);
        Assert.True(tree.TryGetInfEdgeCutsInfo(out var nodes));
        Assert.Equal(cells, nodes.Count);
        Assert.Equal(cells, tree.GetInfEdgeCutsInfo().Count);

        using var shown = new InfDefectDisplayee(nodes);
        Assert.Equal(faceMissing, shown.HasDefects);
        if (!faceMissing) return;
        Assert.Equal(new box3d_t(0, 0, 0, 0.25, 1, 1), SmallCubeTrees.Box(shown));
        // The core's edge indices name WireCube's edges: each is an x edge across the first layer.
        var segments = nodes.SelectMany(n => n.InfEdgeIndices.Select(i => WireCube.GetEdgeSegment3d(n.Box, i))).ToList();
        Assert.Equal(edges, segments.Count);
        Assert.All(segments, s =>
        {
            Assert.Equal((0.0, 0.25), (Math.Min(s.P0.x, s.P1.x), Math.Max(s.P0.x, s.P1.x)));
            Assert.Equal((s.P0.y, s.P0.z), (s.P1.y, s.P1.z));
            Assert.InRange(s.P0.y, 0.25, 0.75);
            Assert.InRange(s.P0.z, 0.25, 0.75);
        });
        Assert.Equal(9, segments.Select(s => (s.P0.y, s.P0.z)).Distinct().Count());
    }
}
