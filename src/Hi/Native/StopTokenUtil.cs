/*
 * Gives native code a cancellation flag: an unmanaged int set from the token's current state, then
 * set to 1 by a registered callback on cancellation. Dispose unregisters, then frees it.
 */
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
            // AllocHGlobal leaves memory uninitialized, so the flag is written before native code
            // can read it.
            Marshal.WriteInt32(StopTokenPtr, token.IsCancellationRequested ? 1 : 0);
            registration = token.Register(() => Marshal.WriteInt32(StopTokenPtr, 1));
        }

        public IntPtr StopTokenPtr { get; private set; }

        public void Dispose()
        {
            // Unregistering first keeps a later cancellation from writing into freed memory; the
            // zero check makes repeated Dispose calls harmless.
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
