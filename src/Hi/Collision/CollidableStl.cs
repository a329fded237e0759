using Hi.Common.Messages;
using SyraVo;
using SyraVo.Resolution;
using System;

namespace Hi.Collision
{
    /// <summary>
    /// Provides a collidee via copying <see cref="IGetStl.GetStl()"/>.
    /// </summary>
    public class CollidableStl : ICollidable, IDisposable, IGetTriTree, IGetCollidable
    {
        private readonly NativeStl m_nativeStl;

        private readonly TriTree m_triTree;

        private bool m_disposed;

        /// <inheritdoc cref="CollidableStl.CollidableStl(IGetStl, IProgress{IMessage})"/>
        /// <remarks>The parameter <c>messageProgress</c> assumes <see langword="null"/>.</remarks>
        public CollidableStl(IGetStl iGetStl) : this(iGetStl, default(IProgress<IMessage>))
        {
        }

        /// <summary>Constructs via <paramref name="iGetStl"/>.</summary>
        /// <param name="iGetStl">The collidee part.</param>
        /// <param name="messageProgress">The progress receiving messages while the <see cref="TriTree"/> is built.</param>
        public CollidableStl(IGetStl iGetStl, IProgress<IMessage> messageProgress)
        {
            // An IGenStl source is asked to generate with a null resolution; any other source
            // supplies its stored STL.
            Stl stl = (iGetStl is IGenStl iGenStl) ? iGenStl.GenStl((IPolarResolution2d)null) : iGetStl.GetStl();
            this.m_nativeStl = new NativeStl(stl);
            // The tree is built on the native copy, so it does not depend on the source after
            // construction.
            m_triTree = new TriTree(this.m_nativeStl, messageProgress);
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
                // The tree is disposed before the STL it was built on.
                this.m_triTree.Dispose();
                this.m_nativeStl.Dispose();
            }
            this.m_disposed = true;
        }

        /// <inheritdoc cref="IDisposable.Dispose()"/>
        public void Dispose()
        {
            // There is no finalizer here; the NativeStl finalizer frees its own native memory if
            // Dispose is never called.
            Dispose(true);
        }

        /// <inheritdoc cref="IGetTriTree.GetTriTree"/>
        public TriTree GetTriTree()
        {
            return this.m_triTree;
        }

        /// <summary>Returns itself.</summary>
        public ICollidable GetCollidable()
        {
            return this;
        }

        /// <inheritdoc cref="ICollidable.GetCollidee()"/>
        /// <remarks>Returns the <see cref="TriTree"/>.</remarks>
        public ICollidee GetCollidee()
        {
            return m_triTree;
        }
    }
}
