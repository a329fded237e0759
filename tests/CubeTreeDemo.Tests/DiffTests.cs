/*
 * Tests for CubeTree.Diff against an ideal box shifted 0.3 along x. Diff compares the cells of a
 * small unit-box tree with the ideal mesh and returns one DiffAttachment per measured cell. It
 * also recolours the tree's triangles by the rule and can report stats, progress and warnings.
 * SignedDistance recomputes each cell's expected distance independently. Every test disposes the
 * tree and all returned attachments in finally.
 */
using Hi.Coloring;
using SyraVo;
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

public class DiffTests
{
    // The ideal part: the unit box shifted 0.3 along x, so cells at x < 0.3 stick out of it.
    static readonly box3d_t Ideal = new(0.3, 0, 0, 1.3, 1, 1);
    static readonly RangeColorRule Rule = new(0.1, -0.1);   // as CubeTree.TestDiff

    /// <summary>
    /// Outside the box this is the Euclidean distance; inside it is minus the distance to the
    /// nearest face. For example, the cell centre (0.125,0.125,0.125) is 0.3−0.125 = 0.175 short of
    /// Ideal's min x and inside in y and z, giving 0.175.
    /// </summary>
    static double SignedDistance(vec3d_t p, box3d_t b)
    {
        double dx = Math.Max(Math.Max(b.Min.x - p.x, p.x - b.Max.x), 0), dy = Math.Max(Math.Max(b.Min.y - p.y, p.y - b.Max.y), 0),
            dz = Math.Max(Math.Max(b.Min.z - p.z, p.z - b.Max.z), 0);
        if (dx > 0 || dy > 0 || dz > 0) return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        return -new[] { p.x - b.Min.x, b.Max.x - p.x, p.y - b.Min.y, b.Max.y - p.y, p.z - b.Min.z, b.Max.z - p.z }.Min();
    }

    static void Release(IEnumerable<DiffAttachment> bag) { foreach (var d in bag) d.Dispose(); }

    [Fact]
    public void EachComparedCellIsColouredByItsDistanceInTheTreeTriangles()
    {
        using var tree = SmallCubeTrees.Of(box3d_t.UnitBox);
        using var ideal = new NativeStl(new Stl(Ideal));
        var bag = tree.Diff(ideal, 0.5, Rule);
        try
        {
            // There are 56 of them: 64 cells minus the 2×2×2 core.
            Assert.Equal(56, bag.Count);   // the surface cells of the 4x4x4 grid
            Assert.All(bag, d => Assert.Equal(Rule.GetRgb(d.Diff).x, d.Rgb.x, 6));
            var rgb = tree.GetRgbTrisNativeArray();
            // Each of the 192 facets takes 15 doubles: the colour at 0 to 2, the normal at 3 to 5
            // and three vertices at 6 to 14.
            Assert.Equal(192 * 15, rgb.Length);
            var seen = new HashSet<double>();
            for (int f = 0; f < 192; f++)
            {
                var r = rgb.AsSpan(f * 15, 15);
                // The facet's cell: a step inward from the facet's centroid, snapped to the grid.
                var inward = new vec3d_t((r[6] + r[9] + r[12]) / 3, (r[7] + r[10] + r[13]) / 3, (r[8] + r[11] + r[14]) / 3)
                    - new vec3d_t(r[3], r[4], r[5]) * 0.125;
                var centre = new vec3d_t((Math.Floor(inward.x / 0.25) + 0.5) * 0.25, (Math.Floor(inward.y / 0.25) + 0.5) * 0.25,
                    (Math.Floor(inward.z / 0.25) + 0.5) * 0.25);
                var d = SignedDistance(centre, Ideal);
                var want = Rule.GetRgb(d);
                Assert.Equal(want.x, r[0], 6);
                Assert.Equal(want.y, r[1], 6);
                Assert.Equal(want.z, r[2], 6);
                // Rounding to 9 places keeps float noise from splitting equal distances into
                // separate values.
                seen.Add(Math.Round(d, 9));
            }
            // deep inside, inside, near the shifted face, outside
            Assert.Equal(new[] { -0.375, -0.125, -0.075, 0.175 }, seen.Order());
        }
        finally { tree.Dispose(); Release(bag); }
    }

    [Theory]
    [InlineData(0.5, 56, 0, false)]
    [InlineData(0.1, 12, 44, true)]   // only cells within 0.1 of the ideal surface are compared
    public void StatsCountTheIdealMeshAndTheCellsWithinTheExtension(double radius, long measured, long unmeasured, bool withToken)
    {
        using var tree = SmallCubeTrees.Of(box3d_t.UnitBox);
        using var ideal = new NativeStl(new Stl(Ideal));
        using var cts = new CancellationTokenSource();
        var sink = new SmallCubeTrees.Sink();
        CubeTree.DiffStats st;
        // Both overloads, with and without a token, must report the same counts.
        var bag = withToken ? tree.Diff(ideal, radius, Rule, cts.Token, sink, out st) : tree.Diff(ideal, radius, Rule, sink, out st);
        try
        {
            Assert.Equal(measured, bag.Count);
            Assert.All(bag, d => Assert.InRange(Math.Abs(d.Diff), 0, radius));
            // The ideal box mesh has 12 triangles and the tree 64 leaves. Measured and unmeasured
            // wires add up to the 56 surface cells.
            Assert.Equal((12L, 0L, 0L, 0L, 64L, measured, measured, unmeasured, 0L),
                (st.TriCount, st.OpenEdgeCount, st.NonManifoldEdgeCount, st.DuplicateTriCount, st.LeafCountBefore,
                 st.LeafCountReported, st.WireCountMeasured, st.WireCountUnmeasured, st.Status));
            Assert.False(st.TargetNotClosed || st.Stopped);
            Assert.DoesNotContain(sink.Got, m => m.Kind == "SystemWarning");
            Assert.Contains(sink.Got, m => m.Kind == "SystemProgress" && m.Key == nameof(CubeTree.Diff));
        }
        finally { tree.Dispose(); Release(bag); }
    }

    [Theory]
    [InlineData(true, "GetText233")]    // open: the warning comes after the comparison
    [InlineData(false, "GetText231")]   // no ideal mesh at all: the core refuses, nothing compared
    public void ABadIdealMeshGivesItsWarning(bool open, string warning)
    {
        using var tree = SmallCubeTrees.Of(box3d_t.UnitBox);
        var stl = new Stl(Ideal);
        // Removing one triangle leaves the ideal mesh open along the three edges that triangle
        // had.
        stl.Tris.RemoveAt(0);
        var ideal = new NativeStl(stl);
        // Disposing the mesh first leaves Diff with no ideal mesh at all.
        if (!open) ideal.Dispose();
        var sink = new SmallCubeTrees.Sink();
        var bag = tree.Diff(ideal, 0.5, Rule, sink, out var st);
        try
        {
            Assert.Equal(open ? 56 : 0, bag.Count);
            Assert.Equal(open, st.TargetNotClosed);
            Assert.Equal(open ? 3 : 0, st.OpenEdgeCount);
            Assert.Equal(new[] { new Hi.Common.Messages.Message("SystemWarning", nameof(CubeTree.Diff), warning) },
                sink.Got.Where(m => m.Kind == "SystemWarning"));
        }
        finally { tree.Dispose(); Release(bag); ideal.Dispose(); }
    }

    [Fact]
    public void ACancelledTokenStopsTheComparisonWithoutThrowing()
    {
        using var tree = SmallCubeTrees.Of(box3d_t.UnitBox);
        using var ideal = new NativeStl(new Stl(Ideal));
        using var cts = new CancellationTokenSource();
        // With the token already cancelled, Diff stops without measuring anything, returns an
        // empty bag and leaves every facet white.
        cts.Cancel();
        var bag = tree.Diff(ideal, 0.5, Rule, cts.Token, null, out var st);
        Assert.True(st.Stopped);
        Assert.Empty(bag);
        Assert.Equal(0, st.WireCountMeasured);
        var rgb = tree.GetRgbTrisNativeArray();
        Assert.All(Enumerable.Range(0, rgb.Length / 15), f => Assert.Equal(new[] { 1.0, 1, 1 }, rgb[(f * 15)..(f * 15 + 3)]));
    }
}
