using System.Runtime.InteropServices;
using Hi.Machining;
using SyveVan;
using Xunit;
using static CubeTreeDemo.Tests.SweptableTests;

namespace CubeTreeDemo.Tests;

public class PipelineSubmitTests
{
    static readonly nint Pipeline = 0x10; // opaque to the stand-in

    static (int Status, long Field) Submit(CubeTree tree)
    {
        // Two 64-bit fields, both preset to -1 so that any write by the submit shows.
        nint rec = Marshal.AllocHGlobal(16);
        try
        {
            Marshal.WriteInt64(rec, 0, -1);
            Marshal.WriteInt64(rec, 8, -1);
            int status = MachiningPipelineSubmit.Submit(Pipeline, rec, tree);
            // The submit must leave the second field alone; only the first field carries the gate.
            Assert.Equal(-1, Marshal.ReadInt64(rec, 8));
            return (status, Marshal.ReadInt64(rec, 0));
        }
        finally { Marshal.FreeHGlobal(rec); }
    }

    [Fact]
    public void ALiveTreeIsQueuedWithItsGateInTheRecord()
    {
        using var tree = UnitTree();
        var (status, field) = Submit(tree);
        Assert.Equal(MachiningPipelineSubmit.Queued, status);
        Assert.Equal(tree.GetGate().DangerousGetHandle(), (nint)field);
        Assert.NotEqual(0, field);
    }

    [Fact]
    public void NoTreeSubmitsTheEmptyGateAsZero()
    {
        // A null tree is still queued, with 0 written as its gate.
        Assert.Equal((MachiningPipelineSubmit.Queued, 0L), Submit(null));
    }

    // Dispose deletes the tree through its gate but the tree keeps holding the gate, so a
    // submit with a disposed tree reaches the native side, which answers Closed.
    [Fact]
    public void ADisposedTreeIsClosed()
    {
        var tree = UnitTree();
        tree.Dispose();
        var (status, field) = Submit(tree);
        Assert.Equal(MachiningPipelineSubmit.Closed, status);
        Assert.NotEqual(0, field);
    }

    [Fact]
    public void TheArgumentsAreCheckedAndAFrameRefusesTheSubmit()
    {
        using var tree = UnitTree();
        // The submit writes only the first field (the second stays -1 above), so 8 bytes are
        // enough here.
        nint rec = Marshal.AllocHGlobal(8);
        try
        {
            Assert.Equal("pipeline", Assert.Throws<ArgumentException>(() => MachiningPipelineSubmit.Submit(0, rec, tree)).ParamName);
            Assert.Equal("inRecord", Assert.Throws<ArgumentException>(() => MachiningPipelineSubmit.Submit(Pipeline, 0, tree)).ParamName);
            Assert.True(tree.EnterFrame());
            try
            {
                // Inside a frame held by this thread, the submit throws rather than waiting on the
                // frame.
                Assert.Throws<LockRecursionException>(() => MachiningPipelineSubmit.Submit(Pipeline, rec, tree));
            }
            finally { tree.ExitFrame(); }
        }
        finally { Marshal.FreeHGlobal(rec); }
    }
}
