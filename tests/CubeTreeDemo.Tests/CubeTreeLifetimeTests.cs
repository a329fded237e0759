/*
 * Tests for how a cube tree ends its life. Dispose takes the tree's native gate as a writer, so it
 * waits while another thread holds a frame or is still using the tree. The global tests read the
 * process-wide NativeGateLiveCount after forcing collection, and they drive the static
 * background-disposal chain: it runs its disposals in order until DrainAndCloseBackgroundDisposals
 * closes it. Both depend on shared static state, hence the NativeGlobals collection.
 */
using System.Runtime.CompilerServices;
using Hi.Disp;
using SyraVo;
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

public class CubeTreeLifetimeTests
{
    [Fact]
    public void DisposeWaitsAsAWriterForAReaderOnAnotherThread()
    {
        // This tree is disposed by hand, from another thread, so it is not declared with using.
        var tree = CbtrKit.Tree();
        using var other = CbtrKit.Tree();
        // Inside another tree's frame, this tree's frame still takes its own gate.
        Assert.True(other.EnterFrame());
        Assert.True(tree.EnterFrame());
        Task disposing;
        try
        {
            // LongRunning gives Dispose its own thread, so it can block on the gate without
            // holding a pool thread.
            disposing = Task.Factory.StartNew(tree.Dispose, TaskCreationOptions.LongRunning);
            // Once Dispose is queued as a writer, the frame-holding reader can still use the tree,
            // and it is not yet marked disposed.
            Assert.True(SpinWait.SpinUntil(() => tree.NativeGateWritersWaiting == 1, 5000));
            Assert.False(tree.IsDisposed);
            Assert.Equal(192, tree.GetTris().Count);
        }
        finally { tree.ExitFrame(); other.ExitFrame(); }
        // Leaving both frames releases the reader's hold, which is what lets the queued Dispose
        // finish.
        Assert.True(disposing.Wait(5000));
        Assert.True(tree.IsDisposed);
        Assert.Equal(0, tree.NativeGateWritersWaiting);
        // A second Dispose after completion just returns.
        tree.Dispose();
    }

    [Fact]
    public void ATreeUsedFromSeveralThreadsWhileAnotherDisposesItNeverCrashes()
    {
        // The 0.125 resolution gives a finer grid, so each call does more work while disposal
        // races it.
        var tree = CbtrKit.Tree(0.125);
        using var red = new CbtrPickable(new vec3f_t(1, 0, 0));
        using var blue = new CbtrPickable(new vec3f_t(0, 0, 1));
        var file = CbtrKit.TempFile();
        // The six parties are the five users plus the test thread, so every user starts at the
        // same time.
        using var start = new Barrier(6);
        // Each loop runs until its call reports failure. The Task.WaitAll check needs every use to
        // fail, rather than throw, once the tree is disposed.
        Func<bool>[] uses =
        {
            () => tree.TryGetTris(0, out _),
            () => tree.GetRgbTrisNativeArray(0, true, out _) != null,
            () => tree.TryToStl(0, out _),
            () => { tree.RebuildAttach(red); tree.UpdateAttach(blue); return tree.Resolution > 0; },
            () => { var b = box3d_t.ReversedPoleBox; tree.ExpandToBox3d(ref b); tree.Display(new Bind()); return tree.TryWriteFile(file) && b.IsFinite; },
        };
        var users = uses.Select(use => Task.Factory.StartNew(() =>
        {
            start.SignalAndWait();
            int n = 0;
            while (use()) n++;
            return n;
        }, TaskCreationOptions.LongRunning)).ToArray();
        start.SignalAndWait();
        // The pause lets the users get going before the disposer joins the readers.
        Thread.Sleep(50);
        // Readers keep coming; the disposing writer must still get its turn.
        var disposing = Task.Factory.StartNew(tree.Dispose, TaskCreationOptions.LongRunning);
        try { Assert.True(disposing.Wait(10000) && Task.WaitAll(users, 10000)); }
        finally { File.Delete(file); }
        // Disposing the tree leaves neither pickable attached, even though attachments kept
        // changing until the end.
        Assert.False(red.IsAttached || blue.IsAttached);
    }
}

[Collection("NativeGlobals")]
public class CubeTreeLifetimeGlobalTests
{
    /// <summary>
    /// onDispose runs before Disposed is set, so a probe whose action throws stays not disposed.
    /// </summary>
    sealed class Probe(Action onDispose) : IDisposable
    {
        public bool Disposed;
        public void Dispose() { onDispose(); Disposed = true; }
    }

    /// <summary>
    /// Two rounds of collection and finalizers let released gate handles be finalized before the
    /// live count is read.
    /// </summary>
    static int Settled()
    {
        for (int i = 0; i < 2; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); }
        return CubeTree.NativeGateLiveCount;
    }

    /// <summary>
    /// Keeping this method out of the caller makes its trees unreachable once it returns, so
    /// Settled in the caller can reclaim them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void UseAndDrop(int before)
    {
        var tree = CbtrKit.Tree();
        Assert.Equal(before + 1, CubeTree.NativeGateLiveCount);
        // A new tree is the single owner of its gate, and no writer is waiting on it.
        Assert.Equal((1, 0), (tree.NativeGateOwnerCount, tree.NativeGateWritersWaiting));
        Assert.False(tree.IsDisposed);
        tree.Dispose();
        tree.Dispose();
        Assert.True(tree.IsDisposed);
        // The gate outlives the disposed tree until its handle is released.
        Assert.Equal(before + 1, Settled());
        Assert.Equal(1, tree.NativeGateOwnerCount);
        // This second tree is never disposed and is dropped at once. The caller's count returns to
        // the starting value, so its gate is freed by collection alone.
        CbtrKit.Tree();
    }

    [Fact]
    public void EachTreeOwnsOneGateTillItsHandleIsReleased()
    {
        int before = Settled();
        UseAndDrop(before);
        Assert.Equal(before, Settled());
        // A refused read keeps neither a tree nor a gate.
        Assert.Throws<InvalidDataException>(() => new CubeTree(CbtrKit.TempFile()));
        Assert.Equal(before, Settled());
    }

    [Fact]
    public void BackgroundDisposalsRunInOrderOffTheCallerUntilTheChainIsClosed()
    {
        // blocker waits on this event, which keeps the whole chain pending while the test checks
        // that nothing has run yet.
        using var release = new ManualResetEventSlim();
        var blocker = new Probe(() => release.Wait(10000));
        var chained = new Probe(() => { });
        // outer queues chained from inside its own disposal. Draining still sees chained disposed,
        // so work added mid-chain is waited for.
        var outer = new Probe(() => CubeTree.DisposeBackground(new[] { chained }));
        // thrower's exception does not stop the chain: the later entries still run, and thrower
        // alone stays not disposed.
        var thrower = new Probe(() => throw new InvalidOperationException());
        var tree = CbtrKit.Tree();
        // The null entry is passed over rather than breaking the chain.
        var first = CubeTree.DisposeBackground(new IDisposable[] { blocker, thrower, null!, outer });
        var second = tree.DisposeBackground();
        // WaitForPendingDisposals, and calls with an empty or null list, all return the latest
        // chained task without queuing anything new.
        Assert.Same(second, CubeTree.WaitForPendingDisposals());
        Assert.Same(second, CubeTree.DisposeBackground(Array.Empty<IDisposable>()));
        Assert.Same(second, CubeTree.DisposeBackground(null!));
        Assert.False(tree.IsDisposed || blocker.Disposed);
        release.Set();
        // Once blocker is released, draining waits for every queued disposal, including the one
        // added by outer.
        CubeTree.DrainBackgroundDisposals();
        Assert.True(first.IsCompletedSuccessfully && second.IsCompletedSuccessfully);
        Assert.Equal((true, false, true, true, true), (blocker.Disposed, thrower.Disposed, outer.Disposed, chained.Disposed, tree.IsDisposed));

        var slow = new Probe(() => Thread.Sleep(100));
        CubeTree.DisposeBackground(new[] { slow });
        // Draining and closing also waits for the 100 ms disposal that is still pending.
        CubeTree.DrainAndCloseBackgroundDisposals();
        Assert.True(slow.Disposed);
        // Closed for good: both forms now dispose on the caller's thread.
        var late = CbtrKit.Tree();
        var probe = new Probe(() => { });
        Assert.True(late.DisposeBackground().IsCompleted);
        Assert.True(CubeTree.DisposeBackground(new[] { probe }).IsCompleted);
        Assert.True(late.IsDisposed && probe.Disposed);
    }
}
