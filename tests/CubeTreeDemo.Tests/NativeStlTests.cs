/*
 * Shape helpers used by the collision tests, a synchronous message sink, and tests of NativeStl
 * and the TriTrees mounted on it. A mesh copied to the native side returns unchanged, and an empty
 * one has no box. Non-finite facets are counted and reported as a single warning, which either a
 * progress sink or the first later taker claims. Disposing a mesh frees the trees mounted on it.
 * CollidableStl builds its tree from a generator by calling GenStl with no resolution.
 */
using Hi.Collision;
using Hi.Common.Messages;
using SyraVo;
using SyraVo.Resolution;
using Xunit;

namespace CubeTreeDemo.Tests;

/// <summary>CollisionShapes shared by the collision tests (meshes, poses, revolved solids).</summary>
internal static class CollisionShapes
{
    public static box3d_t B(double x0, double y0, double z0, double x1, double y1, double z1) => new(x0, y0, z0, x1, y1, z1);
    /// <summary>
    /// A pure translation by (x, y, z).
    /// </summary>
    public static mat4d_t T(double x, double y, double z) => new(new vec3d_t(x, y, z));
    /// <summary>
    /// A rotation about +z by an angle given in degrees.
    /// </summary>
    public static mat4d_t Rz(double deg) => new(new AxisAngle4d(new vec3d_t(0, 0, 1), MathUtil.ToRad(deg)));
    public static NativeStl Mesh(box3d_t b) => new(new Stl(b));
    /// <summary>A cylinder of radius <paramref name="r"/> over z in [0, h].</summary>
    public static CylindroidCollidee Cyl(double r, double h, mat4d_t? placement = null) =>
        CylindroidCollidee.TryCreate(new[] { new PairZr(0, r), new PairZr(h, r) }, placement)!;
    /// <summary>
    /// The 16 entries of the matrix in the order of its m array.
    /// </summary>
    public static double[] Elements(mat4d_t m) => Enumerable.Range(0, 16).Select(i => m.m[i]).ToArray();
}

/// <summary>A synchronous message sink (Progress&lt;T&gt; would post asynchronously).</summary>
file sealed class MessageSink : IProgress<IMessage>
{
    public readonly List<IMessage> Items = new();
    /// <summary>
    /// Locked because reports may come from several threads.
    /// </summary>
    public void Report(IMessage value) { lock (Items) Items.Add(value); }
}

public class NativeStlTests
{
    /// <summary>
    /// The second vertex's x is v, so an infinite or NaN v makes the facet non-finite.
    /// </summary>
    static tri3d_t Bad(double v) => new() { P0 = new(0, 0, 0), P1 = new(v, 0, 0), P2 = new(0, 1, 0) };

    [Fact]
    public void MeshGoesToNativeAndComesBackUnchanged()
    {
        var stl = new Stl(CollisionShapes.B(-1, 0, 2, 1, 3, 5));
        var odd = stl.Tris[4];
        // The changed facet is copied out, given a normal that its vertices do not produce, and
        // written back.
        odd.Normal = new vec3d_t(9, -8, 7); // a normal the vertices do not give is kept as it is
        stl.Tris[4] = odd;
        var expected = stl.Tris.ToList();
        using var native = new NativeStl(stl);
        // Clearing the managed list after construction leaves the native count at 12.
        stl.Tris.Clear(); // the native side holds its own copy

        Assert.Equal(12, native.TriangleNum);
        Assert.Equal(expected, native.GenStl().Tris);
        // GenStl and GetStl both return the same triangles in order, with the odd normal intact.
        Assert.Equal(expected, native.GetStl().Tris);

        var box = CollisionShapes.B(-2, 1, 1, 0, 2, 4); // expanded, not replaced
        native.ExpandToBox3d(ref box);
        // The box grows to the union: min (-2, 0, 1) takes x and z from the old box and y from the
        // mesh, and max (1, 3, 5) comes from the mesh.
        Assert.Equal(CollisionShapes.B(-2, 0, 1, 1, 3, 5), box);
    }

    [Fact]
    public void EmptyMeshRoundTripsAndCoversNothing()
    {
        using var native = new NativeStl(new Stl(0));
        Assert.Equal(0, native.TriangleNum);
        Assert.Empty(native.GenStl().Tris);
        // An empty mesh has no box at all rather than a box that holds nothing.
        Assert.Null(GeomUtil.GetBox3d(native));
    }

    [Fact]
    public void ATreeOverNonFiniteFacetsStillHasTheBoxOfTheOthers()
    {
        var stl = new Stl(box3d_t.UnitBox);
        stl.Tris.Add(Bad(double.PositiveInfinity));
        using var native = new NativeStl(stl);
        // The infinite facet is left out of the box, which stays the unit box.
        Assert.Equal(box3d_t.UnitBox, GeomUtil.GetBox3d(new TriTree(native)));
    }

    [Fact]
    public void DisposeFreesTheMeshAndTheTreesMountedOnIt()
    {
        var native = CollisionShapes.Mesh(box3d_t.UnitBox);
        var t1 = new TriTree(native);
        var t2 = new TriTree(native);
        var t3 = new TriTree(native);
        // A tree disposed on its own leaves the mesh's set of mounted trees.
        t3.Dispose(); // unmounts itself
        Assert.Equal(new HashSet<TriTree> { t1, t2 }, native.GetTriTrees());

        native.Dispose();
        Assert.Equal(0, native.StlPtr);
        Assert.Equal(0, t1.TriTreePtr);
        // Disposing the mesh clears the pointers of the trees still mounted on it.
        Assert.Equal(0, t2.TriTreePtr);
        native.Dispose(); // a second dispose is harmless
    }

    [Fact]
    public void NonFiniteFacetsGiveOneValidationWarningThroughTheProgress()
    {
        var stl = new Stl(box3d_t.UnitBox);
        stl.Tris.Add(Bad(double.NaN));
        stl.Tris.Add(Bad(double.NegativeInfinity));
        using var source = new NativeStl(stl);
        var sink = new MessageSink();
        using var collidable = new CollidableStl(source, sink);
        var tree = collidable.GetTriTree();

        Assert.Same(tree, collidable.GetCollidee());
        // There are 12 box facets plus 2 bad ones; the NaN and the negative infinity both count as
        // non-finite.
        Assert.Equal(14, tree.TriangleCount);
        Assert.Equal(2, tree.NonFiniteTriangleCount);
        // Exactly one message reaches the sink, no matter how many facets are bad.
        var m = Assert.IsType<Message>(Assert.Single(sink.Items));
        Assert.Equal(nameof(MessageUtil.ValidationWarningFmt), m.Kind);
        Assert.Equal(Resources.Strings.GetText203(), m.Key);
        Assert.False(tree.TakeNonFiniteTrianglesWarning()); // taken by the report

        collidable.Dispose();
        // Disposing the CollidableStl frees the tree it built.
        Assert.Equal(0, tree.TriTreePtr);
    }

    [Fact]
    public void WithoutProgressTheWarningIsTakenExactlyOnceByALaterCaller()
    {
        var stl = new Stl(box3d_t.UnitBox);
        stl.Tris.Add(Bad(double.NaN));
        using var native = new NativeStl(stl);
        var tree = new TriTree(native);
        Assert.Equal(1, tree.NonFiniteTriangleCount);
        var wins = 0;
        // Among 64 parallel takers, exactly one claims the warning.
        Parallel.For(0, 64, _ => { if (tree.TakeNonFiniteTrianglesWarning()) Interlocked.Increment(ref wins); });
        Assert.Equal(1, wins);

        using var clean = CollisionShapes.Mesh(box3d_t.UnitBox);
        var sink = new MessageSink();
        var healthy = new TriTree(clean, sink);
        Assert.Equal(0, healthy.NonFiniteTriangleCount);
        Assert.Empty(sink.Items);
        // A mesh with only finite facets reports nothing and has no warning to take.
        Assert.False(healthy.TakeNonFiniteTrianglesWarning());
    }

    /// <summary>
    /// GetStl throws and GenStl accepts only a null resolution, so the test passes only if
    /// CollidableStl calls GenStl(null).
    /// </summary>
    sealed class Generated(Stl stl) : IGetStl, IGenStl
    {
        public Stl GetStl() => throw new InvalidOperationException("a generator is asked to generate");
        public Stl GenStl(IPolarResolution2d resolution) => resolution == null ? stl : throw new ArgumentException();
    }

    [Fact]
    public void CollidableStlAsksAGeneratorToGenerateWithTheDefaultResolution()
    {
        using var c = new CollidableStl(new Generated(new Stl(box3d_t.UnitBox)));
        Assert.Equal(12, c.GetTriTree().TriangleCount);
    }
}
