/*
 * Checks that without a cube tree session, both CubeTree constructors and the demo's Main throw
 * UnauthorizedAccessException carrying the licence text. It also checks that the native layout
 * checks in NativeMethods and CollisionInterop pass when their static constructors run and throw
 * for a wrong size or offset.
 */
using System.Runtime.CompilerServices;
using Hi.Collision;
using Hi.Test;
using SyraVo;
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

public class LicenceTests
{
    [Fact]
    public void ACubeTreeFromAMeshIsRefusedWithTheLicenceText()
    {
        var text = CubeTree.LicenseText();
        Assert.False(string.IsNullOrWhiteSpace(text));
        // With no session, construction has to be refused for both the managed mesh and the native
        // mesh.
        Assert.False(CubeTree.HasCubeTreeSession);

        var ex = Assert.Throws<UnauthorizedAccessException>(
            () => new CubeTree(new Stl(box3d_t.UnitBox), 0.25, CancellationToken.None, null));
        Assert.Equal(text, ex.Message);

        using var native = CollisionShapes.Mesh(box3d_t.UnitBox);
        ex = Assert.Throws<UnauthorizedAccessException>(
            () => new CubeTree(native, 0.25, CancellationToken.None, null));
        Assert.Equal(text, ex.Message);
        // The refusal does not consume or alter the NativeStl passed in; it still holds the 12
        // facets of a box.
        Assert.Equal(12, native.TriangleNum); // the caller's mesh is left alone
    }

    [Fact]
    public void TheProgramStartsAndEndsAtTheLicenceRefusal()
    {
        var ex = Assert.Throws<UnauthorizedAccessException>(TestCollision.Main);
        Assert.Equal(CubeTree.LicenseText(), ex.Message);
    }

    [Fact]
    public void TheNativeLayoutChecksPassAtFirstUse()
    {
        // Forces both static constructors to run their layout checks now. A failing check would
        // throw here.
        RuntimeHelpers.RunClassConstructor(typeof(NativeMethods).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(CollisionInterop).TypeHandle);

        // and they do fail on a layout other than the native one
        Assert.Throws<InvalidOperationException>(() => CollisionInterop.CheckSize<CollisionPairRecord>(160));
        var answer = default(CollisionPairAnswer);
        Assert.Throws<InvalidOperationException>(() => CollisionInterop.CheckOffset(ref answer, ref answer.state, "state", 128));
        Assert.Throws<InvalidOperationException>(() => NativeMethods.CheckStructSize<Hi.Machining.GeomStepAnswer>(128));
    }
}
