using System.Runtime.InteropServices;

namespace Hi.Native
{
    /// <summary>
    /// A native stop token: an int the native core polls, set to 1 when the token is cancelled.
    /// </summary>
    public sealed class StopTokenKit : IDisposable
    {
        private readonly CancellationTokenRegistration registration;

        internal StopTokenKit(CancellationToken token)
        {
            StopTokenPtr = Marshal.AllocHGlobal(sizeof(int));
            Marshal.WriteInt32(StopTokenPtr, token.IsCancellationRequested ? 1 : 0);
            registration = token.Register(() => Marshal.WriteInt32(StopTokenPtr, 1));
        }

        public IntPtr StopTokenPtr { get; private set; }

        public void Dispose()
        {
            registration.Dispose();
            if (StopTokenPtr == IntPtr.Zero) return;
            Marshal.FreeHGlobal(StopTokenPtr);
            StopTokenPtr = IntPtr.Zero;
        }
    }

    public static class StopTokenUtil
    {
        public static StopTokenKit GenStopTokenKit(CancellationToken token) => new(token);
    }
}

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
                var s = Interlocked.Exchange(ref syncRoot, null);
                if (s != null) Monitor.Exit(s);
            }
        }
    }
}

namespace Hi.Coloring
{
    using SyraVo;

    /// <summary>
    /// Colours a value by where it lies between a lower and an upper bound: blue at the lower,
    /// green half way, red at the upper; values outside take the colour of the nearer bound.
    /// </summary>
    public class RangeColorRule
    {
        public RangeColorRule(double upper, double lower)
        {
            Upper = upper;
            Lower = lower;
        }

        public double Upper { get; }
        public double Lower { get; }

        public vec3d_t GetRgb(double value)
        {
            double t = Math.Clamp((value - Lower) / (Upper - Lower), 0, 1);
            return t < 0.5 ? new vec3d_t(0, 2 * t, 1 - 2 * t) : new vec3d_t(2 * t - 1, 2 - 2 * t, 0);
        }
    }
}

namespace Hi.Licenses
{
    /// <summary>The licensed features the native core checks.</summary>
    public enum AuthFeature
    {
        RsPrecisionAutosplit = 1,
        ServoWallMillSectioning = 2,
    }
}
