/*
 * Creates a native stick_convex object and lets several owners share it. The object is either
 * built in process from an apt or imported by the core library from a cloud token. Each instance
 * wraps one reference-counted handle whose count starts at one; TryShare adds an owner and each
 * Dispose drops one. The object is deleted by the delete function matching its origin, either when
 * the count reaches zero or by the handle's finalizer.
 */
using System.Runtime.InteropServices;
using Resources;

namespace SyveVan;

public class InitStickConvex : IDisposable
{
    /// <summary>
    /// Shared by every instance cloned from the same owner. fromCore records which library
    /// allocated the pointer, so the matching delete is called.
    /// </summary>
    private sealed class RefCountedHandle(nint stickConvex, bool fromCore)
    {
        private int refCount = 1;

        public nint GetPtr() => Volatile.Read(ref stickConvex);
        public int GetRefCount() => Volatile.Read(ref refCount);

        /// <summary>
        /// Adds an owner only while the count is still positive, so a handle that already reached
        /// zero cannot be revived. The compare-exchange loop retries with the value another thread
        /// just wrote: for example, it expects 2 but sees 3, then succeeds from 3 to 4.
        /// </summary>
        public bool TryAddRef()
        {
            int current = Volatile.Read(ref refCount);
            while (current > 0)
            {
                int predicted = Interlocked.CompareExchange(ref refCount, current + 1, current);
                if (predicted == current)
                    return true;
                current = predicted;
            }

            return false;
        }

        /// <summary>
        /// Only the call that takes the count from 1 to 0 frees the native object, and finalization
        /// is then suppressed.
        /// </summary>
        internal void Release()
        {
            if (Interlocked.Decrement(ref refCount) == 0)
            {
                ReleaseUnderlying();
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Swapping the pointer to zero first makes deletion happen at most once, even if Release
        /// and the finalizer both reach here.
        /// </summary>
        private void ReleaseUnderlying()
        {
            nint p = Interlocked.Exchange(ref stickConvex, nint.Zero);
            if (p == nint.Zero)
                return;
            if (fromCore)
                InitStickConvex.stick_convex__delete_by_core(p);
            else
                InitStickConvex.stick_convex__delete(p);
        }

        /// <summary>
        /// Frees the native object when the handle becomes unreachable without its count having
        /// reached zero.
        /// </summary>
        ~RefCountedHandle()
        {
            ReleaseUnderlying();
        }
    }

    private readonly RefCountedHandle source;
    /// <summary>
    /// Set to 1 by the first Dispose, so this instance gives up its reference only once.
    /// </summary>
    private int disposed;

    /// <summary>
    /// When set, TryCreate builds objects from the tokens it returns instead of building them in
    /// process.
    /// </summary>
    private static Func<Milling.Apts.GeneralApt, CloudStickConvexToken>? cloudTokenProvider;

    [DllImport("hi-key.dll")]
    private static extern nint stick_convex__new(ref Milling.Apts.apt_t apt);

    [DllImport("hi-key.dll")]
    private static extern void stick_convex__delete(nint p);

    [DllImport("core.dll")]
    private static extern nint stick_convex__new_by_token(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string token,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string midB64u,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string aptKey,
        out int errCode);

    [DllImport("core.dll")]
    private static extern void stick_convex__delete_by_core(nint p);

    public static Func<Milling.Apts.GeneralApt, CloudStickConvexToken>? CloudTokenProvider
    {
        get => cloudTokenProvider;
        set => cloudTokenProvider = value;
    }

    /// <summary>
    /// 创建新的 StickConvex 及其所有者句柄。可通过 <see cref="TryShare"/> 派发共享句柄。
    /// </summary>
    public InitStickConvex(Milling.Apts.IGetGeneralApt src)
    {
        var apt = new Milling.Apts.apt_t(src);
        source = new RefCountedHandle(stick_convex__new(ref apt), fromCore: false);
    }

    private InitStickConvex(RefCountedHandle shared)
    {
        source = shared;
    }

    /// <summary>
    /// 创建 StickConvex；有 <see cref="CloudTokenProvider"/> 时通过令牌由核心构造；
    /// 无回调时用进程内构造。
    /// 成功时 <paramref name="problem"/> 为 null。
    /// </summary>
    public static InitStickConvex? TryCreate(Milling.Apts.IGetGeneralApt src, out string? problem)
    {
        var provider = cloudTokenProvider;
        if (provider == null)
        {
            problem = null;
            return new InitStickConvex(src);
        }

        Milling.Apts.GeneralApt gen = src.GetGeneralApt();
        var token = ProvideToken(provider, gen);
        nint p = AcquireFromToken(token, out int err, out problem);
        // Retries only when the native import failed with a negative code on a cached token. A
        // missing or unavailable token leaves err at zero and is not retried.
        if (p == nint.Zero && err < 0 && token.FromCache)
        {
            // 缓存令牌导入失败时重新请求一次。
            token = ProvideToken(provider, gen);
            p = AcquireFromToken(token, out err, out problem);
        }

        return p != nint.Zero ? new InitStickConvex(new RefCountedHandle(p, fromCore: true)) : null;
    }

    private static CloudStickConvexToken ProvideToken(
        Func<Milling.Apts.GeneralApt, CloudStickConvexToken> provider,
        Milling.Apts.GeneralApt gen)
    {
        try
        {
            // An exception from the provider becomes an Unavailable token carrying the exception
            // type and message, so callers get a problem string rather than a throw.
            return provider.Invoke(gen);
        }
        catch (Exception e)
        {
            return new CloudStickConvexToken { Unavailable = Strings.GetText124() + e.GetType().Name + Strings.GetText125() + e.Message };
        }
    }

    /// <summary>
    /// Returns zero with problem set for a null or empty token, an Unavailable token, or a failed
    /// native import. Only the native import sets err.
    /// </summary>
    private static nint AcquireFromToken(CloudStickConvexToken? token, out int err, out string? problem)
    {
        err = 0;
        if (token == null || (token.Token == null && token.Unavailable == null))
        {
            problem = Strings.GetText126();
            return nint.Zero;
        }
        if (token.Unavailable != null)
        {
            problem = token.Unavailable;
            return nint.Zero;
        }
        nint p = stick_convex__new_by_token(token.Token, token.MidB64u, token.AptKey, out err);
        if (p != nint.Zero)
        {
            problem = null;
            return p;
        }
        // Three codes have their own message; any other code is embedded in a generic one.
        string prefix = err switch
        {
            -11 => Strings.GetText127(),
            -10 => Strings.GetText129(),
            -6 => Strings.GetText128(),
            _ => Strings.GetText130() + err + Strings.GetText131(),
        };
        problem = prefix;
        try
        {
            // Reports the failing code back to the token's owner. An exception from that callback
            // is appended to problem instead of propagating.
            token.ReportImportStatus?.Invoke(err);
        }
        catch (Exception e)
        {
            problem += Strings.GetText132() + e.GetType().Name + Strings.GetText125() + e.Message;
        }
        return nint.Zero;
    }

    /// <summary>进程内 stick_convex 指针；若本句柄已释放，则为空指针。</summary>
    public nint InitStickConvexPtr => Volatile.Read(ref disposed) == 0 ? source.GetPtr() : nint.Zero;

    /// <summary>共享句柄的引用计数。</summary>
    public int ShareCount => source.GetRefCount();

    /// <summary>
    /// 克隆出具有独立释放权的共享句柄，底层 stick_convex 对象数不增加。
    /// 本句柄释放后 <see cref="TryShare"/> 返回 null。
    /// </summary>
    public InitStickConvex? TryShare()
    {
        // A disposed instance no longer holds its reference, so it cannot keep the object alive
        // for a new owner.
        if (Volatile.Read(ref disposed) != 0)
            return null;
        return source.TryAddRef() ? new InitStickConvex(source) : null;
    }

    protected virtual void Dispose(bool disposing)
    {
        // The exchange lets only the first Dispose release the reference, so repeated or
        // concurrent calls do not over-decrement the count.
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            source.Release();
        }
    }

    public void Dispose()
    {
        Dispose(true);
    }
}
