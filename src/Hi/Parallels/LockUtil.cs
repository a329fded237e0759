/*
 * Ties a monitor lock to a using block: the holder enters the monitor when it is created and exits
 * it when it is disposed.
 */
namespace Hi.Parallels
{
    public static class LockUtil
    {
        /// <summary>Enters the monitor of <paramref name="syncRoot"/> until the result is disposed.</summary>
        public static IDisposable Lock(object syncRoot) => new Holder(syncRoot);

        private sealed class Holder : IDisposable
        {
            private object? syncRoot;

            public Holder(object syncRoot)
            {
                Monitor.Enter(syncRoot);
                this.syncRoot = syncRoot;
            }

            public void Dispose()
            {
                // Swapping in null means a second Dispose finds nothing, so the monitor is exited
                // only once.
                var s = Interlocked.Exchange(ref syncRoot, null);
                if (s != null) Monitor.Exit(s);
            }
        }
    }
}
