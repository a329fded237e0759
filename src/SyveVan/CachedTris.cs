/*
 * Owns a native cached-triangle handle. It is built in one of two ways: from a stationary mesh
 * under one transform, or swept between a previous and a current transform. The handle can be
 * drawn and can expand a bounding box. Dispose, Display and ExpandToBox3d all run under lock(this)
 * and check _IsDisposed. Once the handle is deleted, drawing and box expansion do nothing, and
 * deletion cannot overlap either call.
 */
using System;
using System.Runtime.InteropServices;
using Hi.Disp;
using SyraVo;
using SyraVo.Topo;

namespace SyveVan
{
    public class CachedTris : IDisposable, IDisplayee, IExpandToBox3d
    {
        /// <summary>
        /// This is the native handle. Dispose sets it to zero.
        /// </summary>
        nint _CachedTrisPtr;
        bool _IsDisposed = false;
        [DllImport("core.dll")] static extern IntPtr new_stationary_cached_tris(
            IntPtr topoStlPtr, ref mat4d_t mat4ApplyOnStl, double fractionTolerance);
        [DllImport("core.dll")] static extern IntPtr new_linear_sweeping_cached_tris(
            IntPtr nativeStl3wfrPtr, ref mat4d_t preMat4, ref mat4d_t curMat4, double fractionTolerance);
        [DllImport("core.dll")] static extern IntPtr new_sweeping_cached_tris(
            IntPtr topoStlPtr, IntPtr firstFrmPtr, ref mat4d_t preMat4, ref mat4d_t curMat4,
            double fractionTolerance, bool allowLinearFastpath);
        [DllImport("core.dll")] static extern void cached_tris_ExpandToBox3d(
            IntPtr cachedTrisPtr, ref box3d_t dst);
        [DllImport("core.dll")] static extern IntPtr new_nonlinear_sweeping_cached_tris(
            IntPtr nativeStl3wfrPtr, ref mat4d_t preMat4, ref mat4d_t curMat4, double fractionTolerance);
        [DllImport("core.dll")] static extern void delete_cached_tris(IntPtr cachedTrisPtr);

        public IntPtr CachedTrisPtr { get => _CachedTrisPtr; private set => _CachedTrisPtr = value; }


        /// <summary>
        /// The matrix is applied to the mesh on the native side. The fraction tolerance is passed
        /// through unchanged.
        /// </summary>
        public CachedTris(NativeTopoStl3d stl, mat4d_t mat, double fractionTolerance)
        {
            CachedTrisPtr = new_stationary_cached_tris(stl.TopoStlPtr, ref mat, fractionTolerance);
        }

        /// <summary>
        /// Adopts a handle that already exists. This instance then owns it, because Dispose deletes
        /// it.
        /// </summary>
        internal CachedTris(nint cachedTriPtrHandle)
        {
            CachedTrisPtr = cachedTriPtrHandle;
        }


        public enum SweepingMode
        {
            Auto,
            ForceLinear,
            ForceNonLinear,
        }


        /// <summary>
        /// ForceLinear and ForceNonLinear use only the 3wfr mesh, while Auto
        /// passes both and lets the native side take the linear fast path. A mode outside these
        /// three leaves the pointer at zero.
        /// </summary>
        public CachedTris(NativeTopoStl3d tstl, NativeTopoStl3wfr tstlfr, mat4d_t pre, mat4d_t cur,
            double fractionTolerance, SweepingMode sweepingMode = SweepingMode.Auto)
        {
            // The sweep needs both transforms. Auto asks the native constructor to allow the
            // linear fast path, and the forced modes each call their own constructor.
            switch (sweepingMode)
            {
                case SweepingMode.ForceLinear:
                    CachedTrisPtr = new_linear_sweeping_cached_tris(tstlfr.TopoStlPtr, ref pre, ref cur, fractionTolerance);
                    break;
                case SweepingMode.ForceNonLinear:
                    CachedTrisPtr = new_nonlinear_sweeping_cached_tris(tstlfr.TopoStlPtr, ref pre, ref cur, fractionTolerance);
                    break;
                case SweepingMode.Auto:
                    CachedTrisPtr = new_sweeping_cached_tris(tstl.TopoStlPtr, tstlfr.TopoStlPtr, ref pre, ref cur, fractionTolerance, allowLinearFastpath: true);
                    break;
            }
        }


        protected virtual void Dispose(bool disposing)
        {
            // This is the same lock that Display and ExpandToBox3d take, so the pointer cannot be
            // deleted while either call is using it.
            lock (this)
            {
                // The native handle is the only resource, so it is freed on both the Dispose and
                // the finalizer paths. The flag makes any repeated call do nothing.
                if (!_IsDisposed)
                {
                    delete_cached_tris(CachedTrisPtr);
                    CachedTrisPtr = IntPtr.Zero;
                    _IsDisposed = true;
                }
            }
        }

        ~CachedTris()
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

        public void Display(Bind bind) 
        {
            lock (this)
            {
                if (!_IsDisposed)
                {
                    DispUtil.Display(CachedTrisPtr, bind);
                }
            }
        }

        public void ExpandToBox3d(ref box3d_t dst)
        {
            lock (this)
            {
                if (!_IsDisposed)
                {
                    // The native expand function is passed to the helper, which applies it to this
                    // handle.
                    Box3dDispUtil.ExpandToBox3d(CachedTrisPtr, cached_tris_ExpandToBox3d, ref dst);
                }
            }
        }
    }
}
