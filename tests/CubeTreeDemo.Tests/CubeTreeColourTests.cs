/*
 * Attaches CbtrPickable colourings to small trees and reads the distinct facet colours back,
 * checking priority, highlighting, node-map sizing, the difference between UpdateAttach and
 * RebuildAttach, detaching from one tree only, and the write gate. A pickable can be attached to
 * several trees at once, and its AttachedNodeCount sums the cells it holds on all of them.
 * EnterFrame holds a gate that write-side calls cannot take from inside it.
 */
using SyraVo;
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

public class CubeTreeColourTests
{
    static readonly vec3d_t White = new(1, 1, 1);

    /// <summary>
    /// Reads the distinct colours of the tree's rgb facets.
    /// </summary>
    static vec3d_t[] Colours(CubeTree t) => CbtrKit.Colours(t.GetRgbTrisNativeArray());

    /// <summary>
    /// The second base argument sets the node map's bucket hint; a hint of 0 gives one bucket.
    /// </summary>
    sealed class Hinted(int hint) : CbtrPickable(new vec3f_t(0, 0, 1), hint);

    [Fact]
    public void PickableColourPriorityHighlightAndDisposeShowInTheTreeColours()
    {
        using var tree = CbtrKit.Tree();
        var p = new CbtrPickable(new vec3f_t(1, 0, 0));
        Assert.Equal(new vec3d_t(1, 0, 0), p.Rgb);
        Assert.True(double.IsNaN(p.AttachmentPriority));
        p.AttachmentPriority = 3;
        Assert.Equal(3.0, p.AttachmentPriority);
        tree.RebuildAttach(p);
        p.Rgb = new vec3d_t(0, 0.5, 0.25);
        Assert.True(p.IsColorTableCovered);
        Assert.Equal(new[] { new vec3d_t(0, 0.5, 0.25) }, Colours(tree));
        p.Highlight(true);
        // Highlighting moves each channel halfway to white: (0,0.5,0.25) becomes
        // ((0+1)/2,(0.5+1)/2,(0.25+1)/2) = (0.5,0.75,0.625).
        Assert.Equal(new[] { new vec3d_t(0.5, 0.75, 0.625) }, Colours(tree));
        p.Highlight(false);
        Assert.Equal(new[] { new vec3d_t(0, 0.5, 0.25) }, Colours(tree));
        p.Rgb = new vec3d_t(2, 0, 0);
        // A channel of 2 makes IsColorTableCovered false, where (0,0.5,0.25) gave true.
        Assert.False(p.IsColorTableCovered);
        p.Dispose();
        // Disposal removes the colour from the tree, resets the pickable to white and NaN
        // priority, and leaves it unattached with no buckets; a second Dispose must not throw.
        Assert.Equal(new[] { White }, Colours(tree));
        Assert.Equal(White, p.Rgb);
        Assert.True(double.IsNaN(p.AttachmentPriority));
        Assert.Equal((false, 0, 0), (p.IsAttached, p.AttachedNodeCount, p.NodeMapBucketCount));
        p.Dispose();
    }

    [Fact]
    public void NodeMapCountsTheAttachedCellsGrowsAndShrinksToFit()
    {
        using var tree = CbtrKit.Tree(0.25, 0.75);
        using var p = new CbtrPickable();
        using var h = new Hinted(0);
        Assert.Equal((false, 0, 8), (p.IsAttached, p.AttachedNodeCount, p.NodeMapBucketCount));
        Assert.Equal(1, h.NodeMapBucketCount);
        tree.RebuildAttach(p);
        // The 4×4×3 cells give 48, and the map grows from its default of 8 buckets to 64 to hold
        // them.
        Assert.Equal((true, 48, 64), (p.IsAttached, p.AttachedNodeCount, p.NodeMapBucketCount));
        p.ShrinkToFitNodeMap();
        Assert.Equal((48, 48), (p.AttachedNodeCount, p.NodeMapBucketCount));
        tree.RebuildAttach(h);
        // Rebuilding the tree with h detaches p completely.
        Assert.Equal((false, 0), (p.IsAttached, p.AttachedNodeCount));
        Assert.Equal(48, h.AttachedNodeCount);
        p.ShrinkToFitNodeMap();
        // Shrinking the now empty map leaves one bucket.
        Assert.Equal(1, p.NodeMapBucketCount);
    }

    [Fact]
    public void UpdateAttachFillsOnlyUncolouredCellsAndRebuildAttachReplacesAll()
    {
        using var tree = CbtrKit.Tree();
        using var red = new CbtrPickable(new vec3f_t(1, 0, 0));
        using var blue = new CbtrPickable(new vec3f_t(0, 0, 1));
        tree.UpdateAttach(red);
        Assert.Equal(new[] { new vec3d_t(1, 0, 0) }, Colours(tree));
        tree.UpdateAttach(blue);
        tree.UpdateAttach(null);
        // UpdateAttach only colours cells that have no colour yet, so neither blue nor null
        // changes the red cells.
        Assert.Equal(new[] { new vec3d_t(1, 0, 0) }, Colours(tree));
        tree.RebuildAttach(blue);
        Assert.Equal(new[] { new vec3d_t(0, 0, 1) }, Colours(tree));
        // RebuildAttach replaces every attachment, so red holds none of the 64 cells and blue
        // holds all of them.
        Assert.Equal((0, 64), (red.AttachedNodeCount, blue.AttachedNodeCount));
        tree.RebuildAttach(null);
        Assert.Equal(new[] { White }, Colours(tree));
        Assert.False(blue.IsAttached);
    }

    [Fact]
    public void DetachingTakesColoursOffThisTreeOnly()
    {
        using var one = CbtrKit.Tree();
        using var two = CbtrKit.Tree();
        using var red = new CbtrPickable(new vec3f_t(1, 0, 0));
        using var gone = new CbtrPickable();
        gone.Dispose();
        one.RebuildAttach(red);
        two.RebuildAttach(red);
        one.DetachUnderWriteGate(new[] { gone, null! });
        one.DetachUnderWriteGate(Array.Empty<CbtrPickable>());
        one.DetachUnderWriteGate(null!);
        // Red holds 64 cells on each tree, 128 in all; lists holding only disposed or null
        // entries, an empty list and a null list all leave it untouched.
        Assert.Equal(128, red.AttachedNodeCount);
        one.DetachUnderWriteGate(new[] { gone, red });
        Assert.Equal(new[] { White }, Colours(one));
        Assert.Equal(new[] { new vec3d_t(1, 0, 0) }, Colours(two));
        // Detaching from one tree removes only that tree's 64 cells.
        Assert.Equal(64, red.AttachedNodeCount);
        two.DetachAttachments();
        Assert.Equal(new[] { White }, Colours(two));
        Assert.False(red.IsAttached);
        two.Dispose();
        // On a disposed tree both detach calls must not throw.
        two.DetachAttachments();
        two.DetachUnderWriteGate(new[] { red });
    }

    [Theory]
    [InlineData("DetachAttachments")]
    [InlineData("DetachUnderWriteGate")]
    [InlineData("Dispose")]
    public void WriteSideCallsInsideATreeFrameThrowLockRecursion(string call)
    {
        using var tree = CbtrKit.Tree();
        using var red = new CbtrPickable(new vec3f_t(1, 0, 0));
        tree.RebuildAttach(red);
        Action act = call switch
        {
            "DetachAttachments" => tree.DetachAttachments,
            "DetachUnderWriteGate" => () => tree.DetachUnderWriteGate(new[] { red }),
            _ => tree.Dispose,
        };
        // EnterFrame holds the tree's frame gate; the write-side call made inside it throws
        // LockRecursionException and changes nothing.
        Assert.True(tree.EnterFrame());
        try { Assert.Throws<LockRecursionException>(act); }
        finally { tree.ExitFrame(); }
        Assert.Equal(64, red.AttachedNodeCount);
        Assert.False(tree.IsDisposed);
        // After ExitFrame the same call succeeds; for Dispose, the using statement then disposes
        // the tree a second time.
        act();
        Assert.Equal(0, red.AttachedNodeCount);
    }
}
