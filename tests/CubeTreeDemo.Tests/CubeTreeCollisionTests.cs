using Hi.Collision;
using SyraVo;
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

public class CubeTreeCollisionTests
{
    static mat4d_t Move(double x, double y = 0, double z = 0) => new(new vec3d_t(x, y, z));

    static CylindroidCollidee Cylinder(double r, double h, mat4d_t placement) =>
        CylindroidCollidee.TryCreate(new[] { new PairZr(0, r), new PairZr(h, r) }, placement);

    [Theory]
    [InlineData(0.5, 0.1, CollisionFlag.Collision)]
    [InlineData(1.3, 1, CollisionFlag.MAY_INSIDE_SAFE_DISTANCE)]   // 0.3 apart
    [InlineData(1.3, 0.1, CollisionFlag.OUTSIDE_SAFE_DISTANCE)]
    public void ATreeMovedAlongXAgainstABoxAndACylinder(double dx, double safe, CollisionFlag want)
    {
        using var tree = SmallCubeTrees.Of(box3d_t.UnitBox);
        using var stl = new NativeStl(new Stl(box3d_t.UnitBox));
        using var box = new TriTree(stl);
        // A cylinder of radius 0.5 standing in the same unit box: it reaches x = 1 as the box does.
        var cylinder = Cylinder(0.5, 1, Move(0.5, 0.5));
        Assert.Equal(want, CollisionUtil.Detect(tree, box, Move(dx), safe));
        Assert.Equal(want, CollisionUtil.Detect(tree, cylinder, Move(dx), safe));
    }

    // matAB maps A into B's frame; the shapes differ in size so that a route that swaps the sides
    // without inverting the matrix gives OUTSIDE instead of Collision.
    [Theory]
    [InlineData("tree", "small", -0.875, 0, 0, CollisionFlag.Collision)]
    [InlineData("small", "tree", 0.875, 0, 0, CollisionFlag.Collision)]
    [InlineData("tree", "cylinder", -0.95, -0.5, -0.5, CollisionFlag.Collision)]
    [InlineData("cylinder", "tree", 0.95, 0.5, 0.5, CollisionFlag.Collision)]
    [InlineData("tree", "tree", 0, 0, 0, CollisionFlag.OUTSIDE_SAFE_DISTANCE)]   // no route between two cube trees
    public void TheCollidableRoutingTakesTheTreeOnEitherSide(string a, string b, double x, double y, double z, CollisionFlag want)
    {
        using var tree = SmallCubeTrees.Of(box3d_t.UnitBox);
        using var stl = new NativeStl(new Stl(new box3d_t(0, 0, 0, 0.25, 0.25, 0.25)));
        using var small = new TriTree(stl);
        var cylinder = Cylinder(0.125, 0.25, mat4d_t.Idt);
        ICollidable Pick(string s) => s switch { "tree" => tree, "small" => small, _ => cylinder };
        Assert.Equal(want, Pick(a).Detect(Pick(b), Move(x, y, z), 0.1));
    }

    static CollisionPairRecord Pair(int a, int b, mat4d_t m) =>
        new() { collidable_a = a, collidable_b = b, last_mat_ab = m, safe_distance = 0.1 };

    [Fact]
    public void DetectPairsAnswersCubeTreeRowsAndRefusesTwoTrees()
    {
        using var tree = SmallCubeTrees.Of(box3d_t.UnitBox);
        using var other = SmallCubeTrees.Of(box3d_t.UnitBox);
        using var stl = new NativeStl(new Stl(new box3d_t(0, 0, 0, 0.25, 0.25, 0.25)));
        using var small = new TriTree(stl);
        var cylinder = Cylinder(0.125, 0.25, mat4d_t.Idt);
        // The same tree may stand in several rows.
        var rows = new ICollidable[] { tree, small, cylinder, tree, small };
        var pairs = new[]
        {
            Pair(0, 1, Move(-0.875)),           // tree into the small box's frame: crossing
            Pair(2, 3, Move(0.95, 0.5, 0.5)),   // cylinder into the tree's frame: crossing
            Pair(4, 0, Move(3)),                // far apart
            Pair(0, -1, Move(0)),               // ignored
        };
        var answers = new CollisionPairAnswer[pairs.Length];
        var flags = new int[rows.Length];
        Assert.Equal(0, CollisionUtil.DetectPairs(1, 2, rows, pairs, answers, flags, out var primary));
        Assert.Equal(CollisionFlag.Collision, primary);
        Assert.Equal(new[] { 0, 0, 2, 4 }, answers.Select(x => x.flag));
        Assert.Equal(new[] { 1, 1, 1, 0 }, answers.Select(x => x.state));
        Assert.Equal((0.95, 0.5, 0.5), (answers[1].mat_ab.m[12], answers[1].mat_ab.m[13], answers[1].mat_ab.m[14]));
        Assert.Equal(new[] { 0, 0, 0, 0, 2 }, flags);

        var two = new ICollidable[] { tree, other };
        answers = new CollisionPairAnswer[1];
        Assert.Equal(-1, CollisionUtil.DetectPairs(1, 2, two, new[] { Pair(0, 1, Move(0)) }, answers, new int[2], out primary));
        Assert.Equal(CollisionFlag.OUTSIDE_SAFE_DISTANCE, primary);
        Assert.Equal((0, 0), (answers[0].flag, answers[0].state));   // untouched
    }

    [Fact]
    public void ADisposedTreeIsUndefinedOnEveryRoute()
    {
        var tree = SmallCubeTrees.Of(box3d_t.UnitBox);
        tree.Dispose();
        using var stl = new NativeStl(new Stl(box3d_t.UnitBox));
        using var box = new TriTree(stl);
        var cylinder = Cylinder(0.5, 1, Move(0.5, 0.5));
        Assert.Equal(CollisionFlag.UNDEFINED, CollisionUtil.Detect(tree, box, Move(0.5), 0.1));
        Assert.Equal(CollisionFlag.UNDEFINED, CollisionUtil.Detect(tree, cylinder, Move(0.5), 0.1));
        Assert.Equal(CollisionFlag.UNDEFINED, ((ICollidable)box).Detect(tree, Move(0.5), 0.1));
        var answers = new CollisionPairAnswer[1];
        var flags = new int[2];
        Assert.Equal(0, CollisionUtil.DetectPairs(1, 2, new ICollidable[] { tree, box }, new[] { Pair(0, 1, Move(0.5)) },
            answers, flags, out _));
        Assert.Equal((3, 3), (answers[0].flag, flags[0]));
    }

    // TestCollision's scene: the tree of a unit box at 0.25, a TriTree of another, the tree moved 1.3
    // along x and then turned about y (right hand: +x towards -z), as SweepRotation does.
    [Theory]
    [InlineData(0, CollisionFlag.MAY_INSIDE_SAFE_DISTANCE)]   // 0.3 apart along x
    [InlineData(90, CollisionFlag.OUTSIDE_SAFE_DISTANCE)]     // turned below: 1.3 apart along z
    [InlineData(180, CollisionFlag.OUTSIDE_SAFE_DISTANCE)]    // behind: 1.3 apart along x
    [InlineData(270, CollisionFlag.MAY_INSIDE_SAFE_DISTANCE)] // turned above: 0.3 apart along z
    [InlineData(-45, CollisionFlag.Collision)]                // the near edge swings into the box
    public void TheProgramsSweepGivesTheFlagsOfEachTurn(double degrees, CollisionFlag want)
    {
        using var a = new NativeStl(new Stl(box3d_t.UnitBox));
        using var b = new NativeStl(new Stl(box3d_t.UnitBox));
        using var tree = CubeTree.NewWithDefectInfos(a, 0.25, CancellationToken.None, null).CubeTree;
        using var triTree = new TriTree(b);
        var transform = new mat4d_t(new vec3d_t(1.3, 0, 0));
        var ay = transform * new mat4d_t(new AxisAngle4d(new vec3d_t(0, 1, 0), MathUtil.ToRad(degrees)));
        Assert.Equal(want, CollisionUtil.Detect(tree, triTree, ay, 1, 1024));
    }
}
