using Hi.Disp;
using SyraVo;
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

/// <summary>Tests that draw through a Bind share static display state (line width, share group), so they run alone.</summary>
[CollectionDefinition("Display", DisableParallelization = true)]
public class DisplayCollection
{
}

[Collection("Display")]
public class SubstractionTests
{
    /// <summary>
    /// Two contours of 4 and 3 points at different z, giving 7 points in all.
    /// </summary>
    static List<List<vec3d_t>> Contours() => new()
    {
        new() { new(0, 0, 1), new(2, 0, 1), new(2, 3, 1), new(0, 3, 1) },
        new() { new(-1, 5, -2), new(4, 5, -2), new(4, 6, 7) },
    };

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BinaryRoundTripKeepsFieldsAndContoursOnlyWhenTouched(bool touched)
    {
        var src = new Substraction(touched, 2.5, Contours()) { StepIndex = 7 };
        using var stream = new MemoryStream();
        src.WriteBin(new BinaryWriter(stream));
        // The 13 bytes hold the plain fields. When touched, there follow a 4-byte contour count, a
        // 4-byte point count for each of the 2 contours, and 24 bytes (three doubles) for each of
        // the 7 points: 193 bytes in all.
        Assert.Equal(touched ? 13 + 4 + 2 * 4 + 7 * 24 : 13, stream.Length);
        stream.Position = 0;
        var back = new Substraction(new BinaryReader(stream));
        Assert.Equal(stream.Length, stream.Position);
        Assert.Equal((7, touched, 2.5), (back.StepIndex, back.IsTouched, back.ContactContoursArea));
        Assert.Equal(touched ? Contours() : null, back.ContactContours);
        var bind = new Bind();
        back.Display(bind);
        // Only a touched result has contours to draw, so an untouched one draws nothing.
        Assert.Equal(touched ? 1 : 0, bind.Drawn.Count);
    }

    [Fact]
    public void ContactContoursByteArrayCarriesTheContoursAndNull()
    {
        var bytes = new Substraction(true, 1, Contours()).ContactContoursByteArray;
        var dst = new Substraction { ContactContoursByteArray = bytes };
        Assert.Equal(Contours(), dst.ContactContours);
        dst.ContactContoursByteArray = null;
        Assert.Null(dst.ContactContours);
        Assert.Null(dst.ContactContoursByteArray);
    }

    [Fact]
    public void ExpandToBox3dCoversEveryContourPointAndEmptyLeavesTheBox()
    {
        // A reversed box, so that the first expand sets it to exactly the contour bounds.
        var box = box3d_t.ReversedPoleBox;
        new Substraction(true, 1, Contours()).ExpandToBox3d(ref box);
        // x spans -1..4, y spans 0..6 and z spans -2..7, across both contours' points.
        Assert.Equal(new box3d_t(-1, 0, -2, 4, 6, 7), box);
        new Substraction(true, 1, new()).ExpandToBox3d(ref box);
        new Substraction().ExpandToBox3d(ref box);
        Assert.Equal(new box3d_t(-1, 0, -2, 4, 6, 7), box);
    }

    [Fact]
    public void DisplayDrawsEachContourAsAClosedLoopOfSegments()
    {
        var bind = new Bind();
        new Substraction(true, 1, Contours()).Display(bind);
        var drawn = Assert.Single(bind.Drawn);
        // Each point is paired with its successor, and the last point wraps to the first: 2 × (4 +
        // 3) = 14 vertices.
        Assert.Equal(("lines", 14), (drawn.Kind, drawn.VertexCount));
        var expected = Contours().SelectMany(c => c.SelectMany((p, i) => new[] { p, c[(i + 1) % c.Count] }))
            .SelectMany(p => new[] { p.x, p.y, p.z });
        Assert.Equal(expected, drawn.Data!);
    }
}
