/*
 * Wraps a native linear-sweepable mesh handle built from a NativeStl and releases it once, through
 * Dispose or the finalizer.
 */
using System;
using System.Buffers;
using System.Runtime.InteropServices;
using SyraVo;

namespace SyveVan {
    [Obsolete]
    public class LsStl : IDisposable {
        public nint LsStlPtr { get; set; } = 0;
        public LsStl(NativeStl nativeStl) {
            // Only the source's raw pointer is passed, so the native object is created from it
            // here.
            this.LsStlPtr = LsStl_New_By_Stl3D(nativeStl.StlPtr);
        }


        #region IDisposable
        ~LsStl() { Dispose(false); }
        private bool disposed = false;
        protected virtual void Dispose(bool disposing) {
            // The flag makes the native delete run at most once, whichever of Dispose or the
            // finalizer gets here first.
            if (!disposed) { LsStl_Delete(this.LsStlPtr); disposed = true; }
        }
        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region DLL function imports

        [DllImport("core.dll", EntryPoint = "linear_sweepable_stl__new_by_stl3d")]
        private static extern nint LsStl_New_By_Stl3D(nint stl3d);

        [DllImport("core.dll", EntryPoint = "linear_sweepable_stl__delete")]
        private static extern void LsStl_Delete(nint lsStl);

        /// <summary>
        /// Callers must pass pinned or stack memory for both double pointers.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "LsStl_GenBufferedTris")]
        internal static extern unsafe nint LsStl_GenBufferedTris(nint p0, double* p1, double* p2);
        #endregion
    }
}
