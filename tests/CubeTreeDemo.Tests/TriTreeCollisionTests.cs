using Hi.Collision;
using SyraVo;
using Xunit;
using static CubeTreeDemo.Tests.CollisionShapes;

namespace CubeTreeDemo.Tests;

public class TriTreeCollisionTests
{
    /// <summary>
    /// Clearance band for every case. A gap below 0.1 that is not an overlap expects
    /// MAY_INSIDE_SAFE_DISTANCE; e.g. A shifted to x=1.95 spans [1.95, 2.95], which is 0.05 short
    /// of B at 3, while x=1.5 leaves 0.5 and reports outside.
    /// </summary>
    const double Safe = 0.1;

    // A is the unit box, B the box [3,4]x[0,1]x[0,1]; the pose maps A into B's frame (rotation first).
    [Theory]
    [InlineData(0, 2.5, 0.3, 0.2, CollisionFlag.Collision)]
    [InlineData(0, 1.95, 0, 0, CollisionFlag.MAY_INSIDE_SAFE_DISTANCE)]
    [InlineData(0, 1.5, 0, 0, CollisionFlag.OUTSIDE_SAFE_DISTANCE)]
    [InlineData(0, 0, 0, 0, CollisionFlag.OUTSIDE_SAFE_DISTANCE)]
    [InlineData(90, 2.95, 0, 0, CollisionFlag.MAY_INSIDE_SAFE_DISTANCE)] // x in [1.95, 2.95]
    [InlineData(90, 4.5, 0, 0, CollisionFlag.Collision)]
    public void DetectBetweenTwoTriangleTreesAtAPose(double deg, double x, double y, double z, CollisionFlag expected)
    {
        using var meshB = Mesh(B(3, 0, 0, 4, 1, 1)); // made first: B's tree takes the lower id, so the locks swap
        var treeB = new TriTree(meshB);
        using var meshA = Mesh(box3d_t.UnitBox);
        var treeA = new TriTree(meshA);
        Assert.Equal(expected, treeA.Detect(treeB, Rz(deg) * T(x, y, z), Safe));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ADisposedTreeGivesUndefined(bool disposeA)
    {
        using var meshA = Mesh(box3d_t.UnitBox);
        using var meshB = Mesh(box3d_t.UnitBox);
        var a = new TriTree(meshA);
        var b = new TriTree(meshB);
        (disposeA ? a : b).Dispose();
        // UNDEFINED is expected whichever side was disposed, through both the direct call and the
        // ICollidable interface.
        Assert.Equal(CollisionFlag.UNDEFINED, a.Detect(b, mat4d_t.Idt, Safe));
        Assert.Equal(CollisionFlag.UNDEFINED, ((ICollidable)a).Detect(b, mat4d_t.Idt, Safe));
        if (disposeA)
        {
            // Only checked when A is disposed: a disposed tree is expected to give UNDEFINED
            // against a non-tree partner as well.
            var cyl = Cyl(0.5, 1);
            Assert.Equal(CollisionFlag.UNDEFINED, a.Detect(cyl, mat4d_t.Idt, Safe));
        }
    }

    /// <summary>
    /// Has no geometry. Every pair involving it, on either side, is expected to report
    /// OUTSIDE_SAFE_DISTANCE.
    /// </summary>
    sealed class Unknown : ICollidable, ICollidee
    {
        public ICollidee GetCollidee() => this;
    }

    // "boxA" is the unit box (a CollidableStl), "boxB" the box [3,4]x[0,1]x[0,1], "cyl" radius 0.5 over z in [0,1].
    [Theory]
    [InlineData("boxA", "boxB", 2.5, 0.3, 0.2, CollisionFlag.Collision)]
    [InlineData("boxA", "boxB", 5, 0, 0, CollisionFlag.OUTSIDE_SAFE_DISTANCE)]
    [InlineData("boxA", "cyl", 0.3, -0.5, 0.2, CollisionFlag.Collision)]
    [InlineData("boxA", "cyl", 0.55, -0.5, 0.2, CollisionFlag.MAY_INSIDE_SAFE_DISTANCE)]
    [InlineData("cyl", "boxB", 3.5, 0.5, 0.5, CollisionFlag.Collision)] // swapped: boxB mapped by the inverse
    [InlineData("cyl", "boxB", 2.45, 0.5, 0, CollisionFlag.MAY_INSIDE_SAFE_DISTANCE)]
    [InlineData("cyl", "boxB", 7, 0.5, 0, CollisionFlag.OUTSIDE_SAFE_DISTANCE)]
    [InlineData("cyl", "cyl", 0, 0, 0, CollisionFlag.OUTSIDE_SAFE_DISTANCE)] // no route
    [InlineData("boxA", "unknown", 0, 0, 0, CollisionFlag.OUTSIDE_SAFE_DISTANCE)]
    [InlineData("unknown", "boxA", 0, 0, 0, CollisionFlag.OUTSIDE_SAFE_DISTANCE)]
    [InlineData("cyl", "unknown", 0, 0, 0, CollisionFlag.OUTSIDE_SAFE_DISTANCE)]
    public void TheCollidableOverloadRoutesEachPair(string a, string b, double x, double y, double z, CollisionFlag expected)
    {
        using var meshA = Mesh(box3d_t.UnitBox);
        using var boxA = new CollidableStl(meshA);
        using var meshB = Mesh(B(3, 0, 0, 4, 1, 1));
        var boxB = new TriTree(meshB);
        var cyl = Cyl(0.5, 1);
        ICollidable Pick(string name) => name switch
        {
            "boxA" => boxA,
            "boxB" => boxB,
            "cyl" => cyl,
            _ => new Unknown(),
        };
        Assert.Equal(expected, Pick(a).Detect(Pick(b), T(x, y, z), Safe));
    }
}
