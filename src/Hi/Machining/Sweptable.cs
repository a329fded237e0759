using CubeTreeDemo;
using SyveVan;
using SyraVo;
using SyraVo.Topo;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Hi.Machining;

/// <summary>
/// Wraps a native table of a mesh that can be swept. The table serves the sweeps of a moving object.
/// Its native memory is freed through the <see cref="IDisposable"/> pattern. While the
/// object is pinned, the release is deferred until the last pin is removed.
/// </summary>
public class Sweptable : IGetSweptable, IVolumeRemover, IExpandToBox3d, IDisposable
{
    /// <summary>
    /// Holds the native table handle. It frees the table on release or on finalization.
    /// </summary>
    sealed class TableHolder
    {
        private IntPtr _ptr;

        internal TableHolder(IntPtr ptr)
        {
            _ptr = ptr;
        }

        /// <summary>The native table's handle.</summary>
        internal nint GetHandle() => Volatile.Read(ref _ptr);

        /// <summary>
        /// Frees the native table if the handle is still held.
        /// </summary>
        private void Free()
        {
            // Exchange makes the delete happen at most once between Release and the finalizer.
            nint p = Interlocked.Exchange(ref _ptr, 0);
            if (p != 0)
                SweptableNative.Delete(p);
        }

        /// <summary>Releases the native table deterministically.</summary>
        internal void Release()
        {
            Free();
            GC.SuppressFinalize(this);
        }

        ~TableHolder() => Free();
    }

    // ---------------------------------------------------------------------
    // Fields
    // ---------------------------------------------------------------------
    private readonly TableHolder _nativeSweptable;
    private readonly object _pinsLock = new();
    /// <summary>
    /// Sweeps hold the read lock; the release holds the write lock, so the table is never freed
    /// during a native call.
    /// </summary>
    private readonly ReaderWriterLockSlim _nativeLifetime = new(
        LockRecursionPolicy.NoRecursion);
    private int _pinCount;
    private bool _releaseDeferred;

    public bool TryPin()
    {
        lock (_pinsLock)
        {
            // A pin is refused once disposal has begun, so the pin count cannot grow after release
            // is deferred.
            if (_isReleased) return false;
            ++_pinCount;
            return true;
        }
    }

    public void Unpin()
    {
        bool release;
        lock (_pinsLock)
        {
            if (_pinCount <= 0) throw new InvalidOperationException(
                "More unpins than pins.");
            --_pinCount;
            // Only the last unpin after a deferred Dispose frees the table, and this flag is
            // cleared so it frees it once.
            if (_pinCount == 0 && _releaseDeferred)
            {
                _releaseDeferred = false;
                release = true;
            }
            else release = false;
        }
        // The release runs outside _pinsLock, so waiting for the write lock never blocks pin
        // calls.
        if (release) ReleaseNative();
    }

    public IntPtr PinnedTableHandle
    {
        get
        {
            lock (_pinsLock)
                return _pinCount > 0 ? _nativeSweptable.GetHandle() : IntPtr.Zero;
        }
    }

    /// <summary>The number of live pins.</summary>
    public int PinCount { get { lock (_pinsLock) return _pinCount; } }

    private void ReleaseNative()
    {
        _nativeLifetime.EnterWriteLock();
        try
        {
            _nativeSweptable.Release();
        }
        finally
        {
            _nativeLifetime.ExitWriteLock();
        }
    }

    public Sweptable(Stl stl, double nativeTopoStlFractionTolerance)
    {
        this.Stl = stl;
        this.NativeStl = new(this.Stl);
        this.NativeTopoStl3d = new(this.Stl);
        // The tolerance is set before the topology mesh is built, because that constructor reads
        // it.
        this._nativeTopoStlFractionTolerance = nativeTopoStlFractionTolerance;
        this.NativeTopoStl3wfr = new(this.Stl, this.NativeTopoStl3dFractionTolerance);
        this._nativeSweptable = new(CreateNativeTable(this.Stl));
    }

    private unsafe static IntPtr CreateNativeTable(Stl stl)
    {
        ReadOnlySpan<tri3d_t> tris = CollectionsMarshal.AsSpan(stl.Tris);
        fixed (tri3d_t* p = tris)
            return SweptableNative.Create(p, tris.Length);
    }

    public Stl Stl { get; }
    public NativeStl NativeStl { get; }
    public NativeTopoStl3d NativeTopoStl3d { get; }

    private double _nativeTopoStlFractionTolerance;
    private bool _isReleased;

    private double NativeTopoStl3dFractionTolerance
    {
        get => this._nativeTopoStlFractionTolerance;
        set
        {
            lock (_pinsLock)
            {
                // An unchanged tolerance keeps the current mesh, so repeated GetSweptable calls
                // rebuild nothing.
                if (_nativeTopoStlFractionTolerance == value) return;
                _nativeTopoStlFractionTolerance = value;
                // After release no new native mesh is made, though the stored tolerance still
                // changes.
                if (_isReleased) return;
                var old = this.NativeTopoStl3wfr!;
                this.NativeTopoStl3wfr = new(this.Stl, NativeTopoStl3dFractionTolerance);
                // The new mesh is published before the old one is disposed.
                old?.Dispose();
            }
        }
    }

    public NativeTopoStl3wfr? NativeTopoStl3wfr { get; private set; }

    /// <summary>
    /// Sets the fraction tolerance. When the tolerance changes, the topology mesh is rebuilt.
    /// Returns this <see cref="Sweptable"/> for fluent use.
    /// </summary>
    public Sweptable GetSweptable(double fractionTolerance)
    {
        NativeTopoStl3dFractionTolerance = fractionTolerance;
        return this;
    }

    /// <summary>The count of native replicas of this table, read under the native read lock.
    /// Returns 0 once the native table is released.</summary>
    public int NativeReplicaCount
    {
        get
        {
            _nativeLifetime.EnterReadLock();
            try
            {
                // Released counts as zero replicas, even when the table is still alive because of
                // pins.
                if (_isReleased)
                    return 0;
                var handle = _nativeSweptable.GetHandle();
                var n = SweptableNative.ReplicaCount(handle);
                GC.KeepAlive(this);
                return n;
            }
            finally { _nativeLifetime.ExitReadLock(); }
        }
    }

    public CachedTris? Sweep(mat4d_t pre, mat4d_t cur)
    {
        _nativeLifetime.EnterReadLock();
        try
        {
            // Once disposed, a sweep returns null even while pins keep the native table alive.
            if (_isReleased)
                return null;
            var handle = SweptableNative.Sweep(_nativeSweptable.GetHandle(), ref pre, ref cur, NativeTopoStl3dFractionTolerance);
            GC.KeepAlive(this);
            // A zero handle from the native sweep becomes null.
            return handle == 0 ? null : new CachedTris(handle);
        }
        finally { _nativeLifetime.ExitReadLock(); }
    }

    public CachedTris? Sweep(mat4d_t cur, double fractionTolerance)
    {
        _nativeLifetime.EnterReadLock();
        try
        {
            if (_isReleased)
                return null;
            var handle = SweptableNative.SweepStationary(_nativeSweptable.GetHandle(), ref cur, fractionTolerance);
            GC.KeepAlive(this);
            return handle == 0 ? null : new CachedTris(handle);
        }
        finally { _nativeLifetime.ExitReadLock(); }
    }

    /// <inheritdoc/>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        lock (_pinsLock)
        {
            if (!_isReleased)
                NativeStl.ExpandToBox3d(ref dst);
        }
    }

    // ---------------------------------------------------------------------
    // IDisposable Implementation
    // ---------------------------------------------------------------------

    /// <summary>
    /// Protected, virtual <see cref="Dispose(bool)"/> method, called by the public <see cref="Dispose()"/>.
    /// While pins remain, the native release is deferred to the last <see cref="Unpin"/>.
    /// </summary>
    /// <param name="disposing">True if called explicitly by the user.</param>
    protected virtual void Dispose(bool disposing)
    {
        // Unlocked fast path; the check is repeated under the lock.
        if (_isReleased) return;
        bool pinned;
        lock (_pinsLock)
        {
            if (_isReleased) return;
            _isReleased = true;
            pinned = _pinCount > 0;
            // While pins remain, the native free is handed to the last Unpin.
            if (pinned) _releaseDeferred = true;
        }

        // On finalization no native release runs here; TableHolder's own finalizer frees the
        // table.
        if (disposing)
        {
            if (!pinned) ReleaseNative();
            this.NativeStl?.Dispose();
            this.NativeTopoStl3d?.Dispose();
            this.NativeTopoStl3wfr?.Dispose();
        }
    }

    /// <summary>
    /// Public <see cref="Dispose()"/> method. Preferred path for deterministic cleanup.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
    }
}
