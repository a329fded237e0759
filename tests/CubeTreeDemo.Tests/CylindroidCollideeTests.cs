using Hi.Collision;
using SyraVo;
using Xunit;
using static CubeTreeDemo.Tests.CollisionShapes;

namespace CubeTreeDemo.Tests;

public class CylindroidCollideeTests
{
    static PairZr[] Profile(string text)
    {
        var zr = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        return Enumerable.Range(0, zr.Length / 2).Select(i => new PairZr(zr[2 * i], zr[2 * i + 1])).ToArray();
    }

    [Fact]
    public void AGoodProfileIsAcceptedNormalisedAndPlaced()
    {
        var placement = new mat4d_t(new AxisAngle4d(new vec3d_t(1, 0, 0), Math.PI / 2)) * T(1, 2, 3);
        // runs downward, repeats a point and holds a null: kept bottom to top, once each
        var cyl = CylindroidCollidee.TryCreate(new[] { new PairZr(2, 0.5), new PairZr(2, 0.5), null, new PairZr(0, 0.5) }, placement);

        Assert.NotNull(cyl);
        Assert.Equal(new[] { (0d, 0.5), (2d, 0.5) }, cyl.GetProfile().Select(p => (p.Z, p.R)));
        Assert.Equal(2, cyl.PointCount);
        Assert.Equal(Elements(placement), Elements(cyl.Placement));
        // z about +x by 90 degrees turns to -y; then moved by (1, 2, 3)
        var box = box3d_t.ReversedPoleBox;
        cyl.ExpandToBox3d(ref box);
        AssertNear(B(0.5, 0, 2.5, 1.5, 2, 3.5), box);
    }

    [Theory]
    [InlineData(true, "0 1 1 1")] // cylinder
    [InlineData(true, "0 0 1 1")] // cone from the axis
    [InlineData(true, "0 1 1 1 1 2 2 2")] // step out at z=1 covered by the segment above it
    [InlineData(true, "0 2 1 2 1 0")] // step in to the axis at the top, covered below
    [InlineData(false, "")]
    [InlineData(false, "0 1")] // one point
    [InlineData(false, "0 NaN 1 1")]
    [InlineData(false, "0 1 Infinity 1")]
    [InlineData(false, "0 -1 1 1")]
    [InlineData(false, "0 0 1 0")] // no positive segment: all on the axis
    [InlineData(false, "0 1 0 2")] // no positive segment: one height only
    [InlineData(false, "0 0 1e-320 1e10")] // slope not finite
    [InlineData(false, "0 1 1 1 1 2")] // step out at the top, nothing reaches radius 2
    public void TryCreateAcceptsOnlyWellFormedProfiles(bool accepted, string zr)
    {
        Assert.Equal(accepted, CylindroidCollidee.TryCreate(Profile(zr)) != null);
    }

    [Fact]
    public void TryCreateRefusesANullProfileAndPlacementsThatCannotBeInverted()
    {
        var good = Profile("0 1 1 1");
        Assert.Null(CylindroidCollidee.TryCreate(null));
        Assert.Null(CylindroidCollidee.TryCreate(good, new mat4d_t(0.0)));
        var nan = mat4d_t.Idt;
        nan.m[13] = double.NaN;
        Assert.Null(CylindroidCollidee.TryCreate(good, nan));
        Assert.NotNull(CylindroidCollidee.TryCreate(good, new mat4d_t(2.0)));
    }

    // The unit box tree mapped by the pose against a cylinder (radius 0.5, z in [0,1]) placed at x = 5.
    [Theory]
    [InlineData(0, 0, 0, CollisionFlag.OUTSIDE_SAFE_DISTANCE)]
    [InlineData(4.7, -0.5, 0.2, CollisionFlag.Collision)]
    [InlineData(5.55, -0.5, 0.2, CollisionFlag.MAY_INSIDE_SAFE_DISTANCE)]
    public void DetectAgainstATriangleTreeHonoursThePlacement(double x, double y, double z, CollisionFlag expected)
    {
        using var mesh = Mesh(box3d_t.UnitBox);
        var tree = new TriTree(mesh);
        var cyl = Cyl(0.5, 1, T(5, 0, 0));
        Assert.Equal(expected, tree.Detect(cyl, T(x, y, z), 0.1));
    }

    static void AssertNear(box3d_t expected, box3d_t actual)
    {
        foreach (var (e, a) in new[] { (expected.Min, actual.Min), (expected.Max, actual.Max) })
            for (int k = 0; k < 3; k++) Assert.Equal(e[k], a[k], 1e-12);
    }
}
