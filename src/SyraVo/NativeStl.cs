namespace SyraVo
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using Hi.Collision;

    /// <summary>Represents an STL on the native heap.</summary>
    public class NativeStl : IGetStl, IDisposable, IExpandToBox3d
    {
        /// <summary>
        /// Owned by this instance; set to zero on dispose. Members other than Dispose do not check
        /// for that.
        /// </summary>
        private nint m_stlPtr;

        private bool m_disposed;

        /// <summary>Constructs a native STL via copying the given triangle array.</summary>
        [DllImport("core.dll", EntryPoint = "stl3d__new_by_copy_array")]
        private static extern unsafe nint cbtr__stl3d__new_by_copy_array(tri3d_t* data, long size);

        /// <summary>Destructs the native-side instance.</summary>
        [DllImport("core.dll", EntryPoint = "stl3d__delete")]
        private static extern void cbtr__stl3d__delete(nint stl);

        /// <summary>Gets the number of the triangles.</summary>
        /// <param name="stl">The instance.</param>
        /// <returns>The number of the triangles.</returns>
        [DllImport("core.dll", EntryPoint = "stl3d__tris_size")]
        private static extern long cbtr__stl3d__tris_size(nint stl);

        /// <summary>Gets the pointer to the triangle data of the native-side instance.</summary>
        /// <param name="stl">The instance.</param>
        /// <returns>The pointer to the triangle data of the native-side instance.</returns>
        [DllImport("core.dll", EntryPoint = "stl3d__tris_data")]
        private static extern unsafe tri3d_t* cbtr__stl3d__tris_data(nint stl);

        /// <summary>Expands the <paramref name="box"/> to cover the native-side instance.</summary>
        /// <param name="stl">The instance.</param>
        /// <param name="box">The bounding box to be expanded via this function.</param>
        [DllImport("core.dll", EntryPoint = "stl3d__expand_to_box3d")]
        private static extern void cbtr__stl3d__expand_to_box3d(nint stl, ref box3d_t box);

        /// <summary>
        /// Gets the <see cref="TriTree"/> set mounted on this instance.
        /// </summary>
        internal HashSet<TriTree> GetTriTrees()
        {
            return m_triTrees;
        }

        /// <summary>
        /// Sets the <see cref="TriTree"/> set mounted on this instance.
        /// </summary>
        internal void SetTriTrees(HashSet<TriTree> value)
        {
            m_triTrees = value;
        }

        /// <summary>
        /// Gets the pointer to a native-side <c>stl3d_t</c> instance.
        /// </summary>
        public nint StlPtr => m_stlPtr;

        /// <summary>Collects <see cref="Hi.Collision.TriTree"/> that mounted this instance so that
        /// they are disposed with it.</summary>
        private HashSet<TriTree> m_triTrees = new HashSet<TriTree>(1);

        /// <summary>
        /// Constructs via copying the given <paramref name="stl"/> contents to the native heap.
        /// </summary>
        /// <param name="stl">The source of the contents.</param>
        public unsafe NativeStl(Stl stl)
        {
            // The triangles are copied by native code while pinned; later edits to stl.Tris do not
            // reach the native copy.
            ReadOnlySpan<tri3d_t> span = CollectionsMarshal.AsSpan(stl.Tris);
            fixed (tri3d_t* array = &span.GetPinnableReference())
            {
                this.m_stlPtr = cbtr__stl3d__new_by_copy_array(array, span.Length);
            }
        }

        /// <summary>
        /// Generates a managed <see cref="Stl"/> instance.
        /// </summary>
        /// <returns>The managed <see cref="Stl"/> instance.</returns>
        public unsafe Stl GenStl()
        {
            var num = this.TriangleNum;
            var stl = new Stl(num);
            CollectionsMarshal.SetCount(stl.Tris, num);
            // Reads native memory directly, so this instance is kept alive until the copy
            // completes.
            var target = new ReadOnlySpan<tri3d_t>(cbtr__stl3d__tris_data(this.m_stlPtr), num);
            target.CopyTo(CollectionsMarshal.AsSpan(stl.Tris));
            GC.KeepAlive(this);
            return stl;
        }

        /// <summary>
        /// A number of triangles.
        /// </summary>
        public int TriangleNum => (int)cbtr__stl3d__tris_size(this.m_stlPtr);

        /// <summary>Expands the given <see cref="box3d_t"/> to cover the native-side instance.</summary>
        public void ExpandToBox3d(ref box3d_t dst)
        {
            cbtr__stl3d__expand_to_box3d(this.m_stlPtr, ref dst);
        }

        /// <inheritdoc cref="IGetStl.GetStl"/>
        /// <remarks>Reads the native-side instance to compute the return value.</remarks>
        public Stl GetStl()
        {
            return GenStl();
        }

        /// <inheritdoc cref="IDisposable.Dispose()"/>
        /// <param name="disposing">dispose managed state (managed objects).</param>
        protected virtual void Dispose(bool disposing)
        {
            if (this.m_disposed)
            {
                return;
            }
            if (disposing)
            {
                // The mounted trees are disposed only on an explicit Dispose. A finalizer must not
                // touch other managed objects, which may already be finalized.
                foreach (var item in this.GetTriTrees())
                {
                    item.Dispose();
                }
            }
            // The native instance is freed on both the dispose path and the finalizer path.
            cbtr__stl3d__delete(this.m_stlPtr);
            this.m_stlPtr = IntPtr.Zero;
            this.m_disposed = true;
        }

        /// <summary>Releases the native-side instance.</summary>
        ~NativeStl()
        {
            Dispose(false);
        }

        /// <inheritdoc cref="NativeStl.Dispose(bool)"/>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
