/*
 * Tests for CollisionUtil.DetectPairs. Given collidables and pair records with relative poses and
 * safe distances, it fills one answer per pair and one flag per collidable, and returns a primary
 * flag. The tests mix triangle trees from CollisionShapes with a cylindroid, and use Counted to
 * see how often each collidee is resolved. Argument checks name the faulty argument.
 */
using Hi.Collision;
using SyraVo;
using Xunit;
using static CubeTreeDemo.Tests.CollisionShapes;

namespace CubeTreeDemo.Tests;

public class DetectPairsTests
{
    /// <summary>Counts how often its collidee is asked for.</summary>
    sealed class Counted(ICollidee collidee) : ICollidable
    {
        public int Calls;
        public ICollidee GetCollidee() { Calls++; return collidee; }
    }

    /// <summary>
    /// last_mat_ab is the pose of b relative to a, which DetectPairs echoes back as the answer's
    /// mat_ab. The safe distance defaults to 0.1.
    /// </summary>
    static CollisionPairRecord Pair(int a, int b, mat4d_t m, double safe = 0.1) =>
        new() { collidable_a = a, collidable_b = b, last_mat_ab = m, safe_distance = safe };

    /// <summary>
    /// answers is sized to the pairs and flags to the collidables, the sizes the argument checks
    /// demand. Every call in these tests expects a return value of 0.
    /// </summary>
    static int Run(IReadOnlyList<ICollidable> cs, CollisionPairRecord[] pairs, out CollisionPairAnswer[] answers, out int[] flags, out CollisionFlag primary)
    {
        answers = new CollisionPairAnswer[pairs.Length];
        flags = new int[cs.Count];
        return CollisionUtil.DetectPairs(1, 2, cs, pairs, answers, flags, out primary);
    }

    [Fact]
    public void PairsOfTriTreesAndCylindroidsAreAnsweredWithPrimaryAndPerCollidableFlags()
    {
        using var meshA = Mesh(box3d_t.UnitBox);
        using var meshB = Mesh(B(3, 0, 0, 4, 1, 1));
        var boxA = new TriTree(meshA);
        var boxB = new Counted(new TriTree(meshB));
        var cyl = Cyl(0.5, 1);
        var idle = new Counted(new TriTree(meshA));
        // Indices: 0 is the unit box, 1 is the counted box at x from 3 to 4, 2 is the cylindroid,
        // and 3 is the idle counted box.
        var cs = new ICollidable[] { boxA, boxB, cyl, idle };
        var pairs = new[]
        {
            Pair(0, 1, T(2.5, 0.3, 0.2)),  // crossing
            Pair(2, 1, T(2.45, 0.5, 0)),   // cylindroid first: near
            Pair(0, 2, T(5, 0, 0)),        // far
            Pair(-1, 3, mat4d_t.Idt),      // ignored, and row 3 is never resolved
            Pair(1, 0, T(-2.5, 0, 0)),     // the same two trees the other way round: crossing
        };

        Assert.Equal(0, Run(cs, pairs, out var answers, out var flags, out var primary));

        // Each answer lines up with its pair row, and the row with index -1 is answered _IGNORED.
        Assert.Equal(new[] { CollisionFlag.Collision, CollisionFlag.MAY_INSIDE_SAFE_DISTANCE, CollisionFlag.OUTSIDE_SAFE_DISTANCE, CollisionFlag._IGNORED, CollisionFlag.Collision },
            answers.Select(a => (CollisionFlag)a.flag));
        // Collidable 3 appears only in the ignored row, so its flag is _IGNORED.
        Assert.Equal(new[] { 0, 0, 1, (int)CollisionFlag._IGNORED }, flags);
        Assert.Equal(CollisionFlag.Collision, primary);
        Assert.Equal(Elements(pairs[1].last_mat_ab), Elements(answers[1].mat_ab));
        // boxB appears in three pairs, yet its collidee is fetched only once.
        Assert.Equal(1, boxB.Calls); // resolved once for all its pairs
        Assert.Equal(0, idle.Calls);
    }

    [Fact]
    public void NothingNearLeavesPrimaryOutsideAndADisposedTreeIsUndefined()
    {
        using var meshA = Mesh(box3d_t.UnitBox);
        using var meshB = Mesh(B(3, 0, 0, 4, 1, 1));
        var boxA = new TriTree(meshA);
        var boxB = new TriTree(meshB);
        // This collidable yields a null collidee; its pair gets no detection and is answered as
        // outside.
        var unknown = new Counted(null);
        var cs = new ICollidable[] { boxA, boxB, unknown };
        var pairs = new[] { Pair(0, 1, mat4d_t.Idt), Pair(2, 0, T(3, 0, 0)) };

        Assert.Equal(0, Run(cs, pairs, out var answers, out var flags, out var primary));
        Assert.Equal(CollisionFlag.OUTSIDE_SAFE_DISTANCE, primary);
        Assert.All(answers, a => Assert.Equal((int)CollisionFlag.OUTSIDE_SAFE_DISTANCE, a.flag)); // an unknown kind has no route

        boxB.Dispose();
        // Only the first pair is run after boxB is disposed, so that pair alone decides the
        // primary flag.
        Assert.Equal(0, Run(cs, pairs[..1], out answers, out flags, out primary));
        Assert.Equal((int)CollisionFlag.UNDEFINED, answers[0].flag);
        Assert.Equal(CollisionFlag.UNDEFINED, primary); // an unknown answer is worse than outside
    }

    [Theory]
    [InlineData("collidables")]
    [InlineData("pairs")]
    [InlineData("answers")]
    [InlineData("flags")]
    [InlineData("short answers")]
    [InlineData("short flags")]
    public void ArgumentsAreChecked(string fault)
    {
        using var mesh = Mesh(box3d_t.UnitBox);
        var tree = new TriTree(mesh);
        // Each fault nulls one argument, or gives answers or flags only one slot where two pairs
        // and two collidables need two.
        IReadOnlyList<ICollidable> cs = fault == "collidables" ? null : new ICollidable[] { tree, tree };
        var pairs = fault == "pairs" ? null : new[] { Pair(0, 1, mat4d_t.Idt), Pair(1, 0, mat4d_t.Idt) };
        var answers = fault == "answers" ? null : new CollisionPairAnswer[fault == "short answers" ? 1 : 2];
        var flags = fault == "flags" ? null : new int[fault == "short flags" ? 1 : 2];

        var ex = Assert.ThrowsAny<ArgumentException>(() => CollisionUtil.DetectPairs(0, 0, cs, pairs, answers, flags, out _));
        // Null arguments raise ArgumentNullException, and short arrays raise another
        // ArgumentException.
        Assert.Equal(fault.StartsWith("short"), ex is not ArgumentNullException);
        var expected = fault switch
        {
            "collidables" => Resources.Strings.GetText78(),
            "pairs" => Resources.Strings.GetText79(),
            "answers" or "short answers" => Resources.Strings.GetText80(),
            _ => Resources.Strings.GetText81(),
        };
        Assert.Equal(expected, ex.ParamName);
    }
}
