/*
 * Tests for two defect displayees drawing into a recording Bind. InfDefectDisplayee reports its
 * nodes as messages and draws their red marked edges, magenta boxes and unpickable flags.
 * ConstructionDefectDisplayee draws yellow triangle wires and flags that carry pick IDs. Both
 * reuse their line arrays until DispEngine.ShareGroupGeneration changes, draw nothing after
 * Dispose, and leave the Bind's matrix stack and colour as they found them. GetFittingView is
 * checked on its own.
 */
using Hi.Common.Messages;
using Hi.Disp;
using SyraVo;
using SyveVan;
using Xunit;
using S = Resources.Strings;

namespace CubeTreeDemo.Tests;

[Collection("Display")]
public class DefectDisplayeeTests
{
    /// <summary>
    /// The cast assumes every reported message is a Message, which lets the tests read Kind and
    /// Key.
    /// </summary>
    sealed class Sink : List<Message>, IProgress<IMessage>
    {
        public void Report(IMessage value) => Add((Message)value);
    }

    /// <summary>
    /// A is the unit box and B spans (2,2,2) to (4,6,4), so together they bound (0,0,0) to (4,6,4).
    /// </summary>
    static readonly box3d_t A = new(0, 0, 0, 1, 1, 1), B = new(2, 2, 2, 4, 6, 4);
    static readonly vec3d_t Red = new(1, 0, 0), Magenta = new(1, 0, 1), Yellow = new(1, 1, 0);

    /// <summary>
    /// The edges are WireCube edge indices, which the display test maps back through
    /// WireCube.GetEdgeSegment3d.
    /// </summary>
    static CubeTree.InfNodeInfo Inf(box3d_t box, params int[] edges)
    {
        var n = new CubeTree.InfNodeInfo { Box = box };
        n.InfEdgeIndices.AddRange(edges);
        return n;
    }

    /// <summary>
    /// Wire i is the triangle (box.Min, box.Max, (i,0,0)) with edge index i, so every wire in a
    /// node has distinct data.
    /// </summary>
    static CubeTree.DefectNodeInfo Defect(box3d_t box, int wires)
    {
        var n = new CubeTree.DefectNodeInfo { Box = box };
        for (int i = 0; i < wires; i++)
            n.TriWireInfos.Add(new() { Tri = new tri3d_t(box.Min, box.Max, new vec3d_t(i, 0, 0)), EdgeIndex = i });
        return n;
    }

    /// <summary>
    /// A flag is expected to be magenta with 16 as its first datum, and its model is the
    /// translation to the box centre times the outer matrix.
    /// </summary>
    static void AssertFlag(DrawnItem item, vec3d_t center, mat4d_t outer, int pickId)
    {
        Assert.Equal(("flag", Magenta, 16.0, pickId), (item.Kind, item.Rgb, item.Data![0], item.PickID));
        var expected = new mat4d_t(center) * outer;
        for (int i = 0; i < 16; i++) Assert.Equal(expected.m[i], item.Model.m[i]);
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(2, 3)]
    [InlineData(201, 202)]
    public void InfReportToSendsSuccessOrACountWarningAndOnePerListedBox(int count, int messages)
    {
        var sink = new Sink();
        new InfDefectDisplayee(Enumerable.Range(0, count).Select(i => Inf(new box3d_t(i, 0, 0, i + 1, 1, 1), 0)).ToList()).ReportTo(sink);
        Assert.Equal(messages, sink.Count);
        if (count == 0)
        {
            Assert.Equal(("SystemSuccess", S.GetText116()), (sink[0].Kind, sink[0].Key));
            return;
        }
        Assert.All(sink, m => Assert.Equal("ValidationWarningFmt", m.Kind));
        Assert.Equal(S.GetText118(), sink[0].Key);
        Assert.All(sink.Skip(1).Take(Math.Min(count, 200)), m => Assert.Equal(S.GetText120(), m.Key));
        Assert.Equal(count > 200, sink[^1].Key == S.GetText122());
    }

    [Fact]
    public void InfDisplayDrawsRedEdgesMagentaBoxesAndFlagsRebuiltOnANewShareGroup()
    {
        using var d = new InfDefectDisplayee(new() { Inf(A, 0, 6), Inf(B) });
        var box = box3d_t.ReversedPoleBox;
        d.ExpandToBox3d(ref box);
        Assert.Equal(new box3d_t(0, 0, 0, 4, 6, 4), box);

        var bind = new Bind();
        // A scale of 2 is pushed first, so each flag's model must come out as its translation
        // times that scale.
        var outer = new mat4d_t(2.0);
        bind.ModelMatStack.PushMul(outer);
        d.Display(bind);
        // The four items are one batch of red edges, one batch of magenta boxes and one flag per
        // node.
        Assert.Equal(4, bind.Drawn.Count);
        var edges = bind.Drawn[0];
        // The two marked edges of A give 4 vertices, drawn at line width 2.
        Assert.Equal(("lines", 4, Red, 2.0), (edges.Kind, edges.VertexCount, edges.Rgb, edges.LineWidth));
        var s = WireCube.GetEdgeSegment3d(A, 6);
        // Each edge takes 6 doubles, so edge 6 of A starts at offset 6, right after edge 0.
        Assert.Equal(new[] { s.P0.x, s.P0.y, s.P0.z, s.P1.x, s.P1.y, s.P1.z }, edges.Data![6..]);
        var faces = bind.Drawn[1];
        // Two boxes of 12 edges, with 2 ends each, give 48 vertices.
        Assert.Equal(("lines", 48, Magenta, 1.0), (faces.Kind, faces.VertexCount, faces.Rgb, faces.LineWidth));
        // The flags of this displayee carry pick ID 0, so they cannot be picked.
        AssertFlag(bind.Drawn[2], A.Center, outer, 0);
        AssertFlag(bind.Drawn[3], B.Center, outer, 0);
        // After drawing, the matrix stack top is back to the outer scale and the Bind colour is
        // white again.
        Assert.Equal(outer.m[0], bind.ModelMatStack.Top.m[0]);
        Assert.Equal(new vec3d_t(1, 1, 1), bind.Rgb);

        d.Display(bind);
        // A second display reuses the same edge array; only a new share-group generation makes it
        // rebuild arrays with the same content.
        Assert.Same(edges.Data, bind.Drawn[4].Data);
        DispEngine.ShareGroupGeneration++;
        d.Display(bind);
        Assert.NotSame(edges.Data, bind.Drawn[8].Data);
        Assert.Equal(edges.Data, bind.Drawn[8].Data!);
        Assert.NotSame(faces.Data, bind.Drawn[9].Data);

        d.Dispose();
        d.Display(bind);
        // After Dispose, Display adds nothing (the count stays at 12) and ExpandToBox3d leaves the
        // box unchanged.
        Assert.Equal(12, bind.Drawn.Count);
        box = box3d_t.UnitBox;
        d.ExpandToBox3d(ref box);
        Assert.Equal(box3d_t.UnitBox, box);
    }

    [Fact]
    public void ConstructionDisplayDrawsPickableYellowWiresMagentaBoxesAndPickableFlags()
    {
        // A has two wires and B has one, so three wire items are drawn.
        using var d = new ConstructionDefectDisplayee(new() { Defect(A, 2), Defect(B, 1) });
        var box = box3d_t.ReversedPoleBox;
        d.ExpandToBox3d(ref box);
        Assert.Equal(new box3d_t(0, 0, 0, 4, 6, 4), box);

        var bind = new Bind();
        var outer = new mat4d_t(new vec3d_t(10, 0, 0));
        bind.ModelMatStack.PushMul(outer);
        d.Display(bind);
        // Six items: three wires, one magenta box batch and one flag for each of the two nodes.
        Assert.Equal(6, bind.Drawn.Count);
        var wires = bind.Drawn.Take(3).ToList();
        // Each wire triangle is drawn as three segments, which makes 6 vertices.
        Assert.All(wires, w => Assert.Equal(("lines", 6, Yellow, 2.0), (w.Kind, w.VertexCount, w.Rgb, w.LineWidth)));
        var t = d.DefectNodeInfos[0].TriWireInfos[1].Tri;
        // The first six doubles of a wire are its first segment, from P0 to P1.
        Assert.Equal(new[] { t.P0.x, t.P0.y, t.P0.z, t.P1.x, t.P1.y, t.P1.z }, wires[1].Data![..6]);
        var faces = bind.Drawn[3];
        // The box batch has pick ID 0; only the wires and flags are pickable.
        Assert.Equal(("lines", 48, Magenta, 1.0, 0), (faces.Kind, faces.VertexCount, faces.Rgb, faces.LineWidth, faces.PickID));
        AssertFlag(bind.Drawn[4], A.Center, outer, bind.Drawn[4].PickID);
        AssertFlag(bind.Drawn[5], B.Center, outer, bind.Drawn[5].PickID);
        var ids = bind.Drawn.Select(x => x.PickID).Where(i => i != 0).Distinct();
        // Five distinct non-zero IDs cover the three wires and two flags, and the Bind's own pick
        // ID is back to 0 afterwards.
        Assert.Equal(5, ids.Count());
        Assert.Equal(0, bind.PickID);
        Assert.Equal(outer.m[12], bind.ModelMatStack.Top.m[12]);

        d.Display(bind);
        Assert.Same(faces.Data, bind.Drawn[9].Data);
        // Pick IDs stay stable across displays, so a pick taken from an earlier frame still names
        // the same wire.
        Assert.Equal(wires.Select(w => w.PickID), bind.Drawn.Skip(6).Take(3).Select(w => w.PickID));
        DispEngine.ShareGroupGeneration++;
        d.Display(bind);
        Assert.NotSame(faces.Data, bind.Drawn[15].Data);
        Assert.Equal(faces.Data, bind.Drawn[15].Data!);
        Assert.NotSame(wires[0].Data, bind.Drawn[12].Data);
        Assert.Equal(wires[0].Data, bind.Drawn[12].Data!);

        d.Dispose();
        d.Display(bind);
        // Three displays of six items make 18, so the display after Dispose added nothing.
        Assert.Equal(18, bind.Drawn.Count);
        box = box3d_t.UnitBox;
        d.ExpandToBox3d(ref box);
        Assert.Equal(box3d_t.UnitBox, box);
    }

    [Fact]
    public void FittingViewKeepsTheUnscaledRotationOnTheBoxFrontView()
    {
        var rotation = new mat4d_t(new AxisAngle4d(new vec3d_t(1, 2, 3), 0.7));
        // The view is a rotation, then a uniform scale of 3, then a translation by (5,-4,2).
        var view = rotation * new mat4d_t(3.0) * new mat4d_t(new vec3d_t(5, -4, 2));
        var fitted = ConstructionDefectDisplayee.GetFittingView(B, view);
        // The fitted view drops the scale and translation and keeps the rotation, placed after B's
        // front view with a scale of 1/√2.
        var expected = B.FrontView * rotation * new mat4d_t(1 / Math.Sqrt(2));
        for (int i = 0; i < 16; i++) Assert.Equal(expected.m[i], fitted.m[i], 12);

        // An empty (reversed) box leaves the view exactly as it was.
        var same = ConstructionDefectDisplayee.GetFittingView(box3d_t.ReversedPoleBox, view);
        for (int i = 0; i < 16; i++) Assert.Equal(view.m[i], same.m[i]);
    }
}
