/*
 * Wraps a native triangle tree built from a NativeStl mesh. The constructor records the mesh's
 * triangle count, builds the native tree, and asks the tree how many triangles are non-finite. It
 * then registers the tree in the mesh's tree list and may report a one-time warning. Dispose
 * removes the tree from that list and frees the native handle while holding the lock that
 * GetSyncLock exposes. The bounding box is computed from the mesh on first use and cached.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Hi.Common.Messages;
using SyraVo;
using Resources;

namespace Hi.Collision
{

    public class TriTree : IDisposable, IGetTriTree, ICollidable, IGetCollidable, ICollidee, IExpandToBox3d
    {
        nint     _TriTreePtr;
        /// <summary>
        /// Dispose holds this lock while deleting and zeroing the native pointer. GetSyncLock hands
        /// out the same object, so code that reads TriTreePtr under it cannot have the handle freed
        /// while it is in use.
        /// </summary>
        readonly object _NativeHandleProtectionMutex = new();
        public nint TriTreePtr
        {
            get
            {
                return _TriTreePtr;
            }
            set
            {
                _TriTreePtr = value;
            }
        }

        internal object GetSyncLock() => _NativeHandleProtectionMutex;

        static long _NextTriTreeProtectionIndex = 0;
        /// <summary>
        /// The counter is static and shared by all instances. Interlocked.Increment gives each
        /// instance a distinct id, even when constructors run on several threads; the first
        /// instance gets 1.
        /// </summary>
        readonly long _TriTreeProtectionIndex = Interlocked.Increment( ref _NextTriTreeProtectionIndex );
        internal long GetInstanceId() => _TriTreeProtectionIndex;

        NativeStl _NativeStl;
        readonly int _TriangleCount;
        readonly long _NonFiniteTriangleCount;
        /// <summary>
        /// Holds 0 until the non-finite warning has been taken and 1 after. It is an int so that
        /// Interlocked.Exchange can swap it.
        /// </summary>
        int _MeshHealthDiagnosticsTaken;
        bool _IsDisposed = false;
        /// <summary>
        /// Stays null until the first ExpandToBox3d call fills it.
        /// </summary>
        box3d_t? _TriTreeBox3d = null;

        [DllImport("core.dll")] static extern IntPtr tri_tree__new(IntPtr nativeStlStartPtr);
        [DllImport("core.dll")] static extern void tri_tree__delete(IntPtr triTreePtr);
        [DllImport("core.dll")]
        static extern long tri_tree__non_finite_tris_n(IntPtr triTreePtr);

        public NativeStl NativeStl
        {
            get
            {
                return this._NativeStl;
            }
            set
            {
                this._NativeStl = value;
            }

        }

        public int TriangleCount => _TriangleCount;

        public long NonFiniteTriangleCount => _NonFiniteTriangleCount;

        /// <summary>
        /// Returns true at most once per instance. The first call with a count above zero swaps the
        /// flag from 0 to 1 and sees 0; later calls see 1. With a count of 0 the flag is never
        /// touched, and the method always returns false.
        /// </summary>
        public bool TakeNonFiniteTrianglesWarning() =>
            NonFiniteTriangleCount > 0 && Interlocked.Exchange( ref _MeshHealthDiagnosticsTaken, 1 ) == 0;

        public TriTree(NativeStl nativeStl) : this(nativeStl, messageProgress: null)
        {
        }

        public TriTree(NativeStl nativeStl, IProgress<IMessage>? messageProgress)
        {
            this._NativeStl = nativeStl;
            this._TriangleCount = nativeStl.TriangleNum;
            this._TriTreePtr = tri_tree__new(nativeStl.StlPtr);
            // The count is queried from the tree just built, so this line must come after the tree
            // is created.
            _NonFiniteTriangleCount = tri_tree__non_finite_tris_n(_TriTreePtr);
            // Dispose(true) undoes this registration.
            this._NativeStl.GetTriTrees().Add(this);
            // Going through TakeNonFiniteTrianglesWarning uses up the one-time flag. A later
            // caller of that method then gets false.
            if (messageProgress != null && TakeNonFiniteTrianglesWarning())
            {
                MessageUtil.ValidationWarningFmt(
                    messageProgress,
                    Strings.GetText203(),
                    FormattableStringFactory.Create(Strings.GetText204(), NonFiniteTriangleCount, TriangleCount));
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_IsDisposed)
            {
                // The mesh is touched only on the explicit Dispose path, because the finalizer
                // path must not rely on other managed objects.
                if (disposing)
                {
                    this._NativeStl.GetTriTrees().Remove(this);
                    this._NativeStl = null;
                }
                lock (_NativeHandleProtectionMutex)
                {
                    tri_tree__delete(this._TriTreePtr);
                    this._TriTreePtr = IntPtr.Zero;
                }
                // Because this is set after the handle is freed, a second Dispose call skips all
                // of the work above.
                _IsDisposed = true;
            }
        }

        ~TriTree()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public TriTree GetTriTree() => this;
        public ICollidable GetCollidable() => this;
        public ICollidee GetCollidee() => this;

        public void ExpandToBox3d(ref box3d_t dst)
        {
            // The box is computed only on the first call and reused after that.
            _TriTreeBox3d ??= GeomUtil.GetBox3d( NativeStl );
            if (_TriTreeBox3d is box3d_t aabb)
            {
                dst = dst.Expanded( aabb );
            }
        }
    }
}
