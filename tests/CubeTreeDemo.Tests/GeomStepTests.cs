/*
 * These tests drive GeomStepUtil.Run over the unit tree from SweptableTests and check what it does
 * before and around the native step. Arguments are validated first. A disposed tree returns null.
 * Otherwise the call ends at the licence refusal and leaves no tree frame open. ForceStatus scopes
 * stand in front of the step and restore the outer status when disposed. BuildSubstraction turns a
 * GeomStepAnswer and an optional products bundle into a substraction result.
 */
using Hi.Machining;
using SyraVo;
using SyveVan;
using Xunit;
using static CubeTreeDemo.Tests.SweptableTests;

namespace CubeTreeDemo.Tests;

public class GeomStepTests
{
    /// <summary>
    /// Builds a request with only the resolution set and passes null for the other two arguments,
    /// so each test varies only the tree, operand, resolution and z arrays.
    /// </summary>
    static GeomStepProducts Run(CubeTree tree, GeomBoolCache operand, double resolution, out GeomStepAnswer answer,
        double[] zKeys = null, double[] zDzs = null)
    {
        var request = new GeomStepRequest { resolution = resolution };
        return GeomStepUtil.Run(tree, null, operand, ref request, zKeys, zDzs, null, out answer);
    }

    [Fact]
    public void TheNativeStepRefusesWithTheLicenceTextAndTheFrameIsLeft()
    {
        using var tree = UnitTree();
        var request = new GeomStepRequest();
        // The request goes by ref, and after the throw its cube_tree already holds the tree's
        // pointer. So the request is filled in before the native refusal happens.
        var e = Assert.Throws<UnauthorizedAccessException>(() =>
            GeomStepUtil.Run(tree, null, null, ref request, new[] { 0.0 }, new[] { 1.0 }, null, out _));
        Assert.Equal(CubeTree.LicenseText(), e.Message);
        Assert.Equal(tree.CubetreePtr, (nint)request.cube_tree);
        // ThrowIfInsideATreeFrame passes, so the frame entered for the step is left even though
        // the step threw.
        CubeTree.ThrowIfInsideATreeFrame("after"); // the frame was left
    }

    [Fact]
    public void ADisposedTreeGivesNullWithoutRunning()
    {
        var tree = UnitTree();
        tree.Dispose();
        // A forced status of 3 would throw if the step were reached, so a plain null shows the
        // disposed tree is caught before any status is consulted.
        using (GeomStepUtil.ForceStatus(3)) // would throw had the step run
            Assert.Null(Run(tree, null, 0, out var answer));
    }

    [Theory]
    [InlineData(2, 1)]
    [InlineData(0, 1)]
    public void ZKeysAndZDzsMustHaveOneLength(int keys, int dzs)
    {
        using var tree = UnitTree();
        // Both 2 vs 1 and 0 vs 1 fail, and the blame falls on zDzs, not zKeys.
        var e = Assert.Throws<ArgumentException>(() => Run(tree, null, 0, out _, new double[keys], new double[dzs]));
        Assert.Equal("zDzs", e.ParamName);
    }

    [Fact]
    public void NullZArraysCountAsEmpty()
    {
        using var tree = UnitTree();
        // A null key array and an empty dz array both have length 0, so validation passes and the
        // call goes on to the licence refusal.
        Assert.Throws<UnauthorizedAccessException>(() => Run(tree, null, 0, out _, null, Array.Empty<double>()));
    }

    [Fact]
    public void TheOperandIsChecked()
    {
        using var tree = UnitTree();
        using var tris = new GeomBoolCache(GeomBoolCacheEnum.CachedTris) { PreferredCubeWidth = 0.25 };
        // A CachedTris cache with width 0.25 at resolution 0.5 is rejected under the parameter
        // name operand.
        var e = Assert.Throws<ArgumentException>(() => Run(tree, tris, 0.5, out _));
        Assert.Equal("operand", e.ParamName);

        var stick = new InitStickConvex(InitStickConvexTests.Tool());
        stick.Dispose();
        using var convex = new GeomBoolCache(GeomBoolCacheEnum.StickConvex) { InitStickConvex = stick, PreferredCubeWidth = 0.5 };
        // A disposed stick inside a StickConvex cache surfaces as ObjectDisposedException rather
        // than a null or native failure.
        Assert.Throws<ObjectDisposedException>(() => Run(tree, convex, 0.5, out _));

        using var unknown = new GeomBoolCache((GeomBoolCacheEnum)4);
        Assert.Throws<NotImplementedException>(() => Run(tree, unknown, 0, out _));
        // After three rejected operands, no tree frame is left open.
        CubeTree.ThrowIfInsideATreeFrame("after");
    }

    [Fact]
    public void ForcedStatusesSkipTheStepAndNestedScopesRestore()
    {
        using var tree = UnitTree();
        using (GeomStepUtil.ForceStatus(0))
        {
            // The inner status 2 turns the run into InvalidOperationException. Disposing it brings
            // back the outer 0, which returns null with a default answer.
            using (GeomStepUtil.ForceStatus(2))
                Assert.Throws<InvalidOperationException>(() => Run(tree, null, 0, out _));
            Assert.Null(Run(tree, null, 0, out var answer));
            Assert.Equal(default, answer);
        }
        // Once both scopes are gone, the run reaches the licence refusal again.
        Assert.Throws<UnauthorizedAccessException>(() => Run(tree, null, 0, out _));
    }

    [Fact]
    public void BuildSubstractionReadsTheAnswer()
    {
        // A default answer yields null. An answer that claims a substraction but comes without
        // products throws.
        Assert.Null(GeomStepUtil.BuildSubstraction(null, new GeomStepAnswer(), 3));
        var answer = new GeomStepAnswer { has_substraction = 1, contact_contours_area = 2.5 };
        Assert.Throws<InvalidOperationException>(() => GeomStepUtil.BuildSubstraction(null, answer, 3));

        // An untouched step without contours reads no block of the bundle.
        using var products = new GeomStepProducts(0, 0);
        // IsTouched and contours come out empty. The area is copied from the answer and the step
        // index from the argument.
        var sub = GeomStepUtil.BuildSubstraction(products, answer, 3);
        Assert.False(sub.IsTouched);
        Assert.Empty(sub.ContactContours);
        Assert.Equal(2.5, sub.ContactContoursArea);
        Assert.Equal(3, sub.StepIndex);
    }
}
