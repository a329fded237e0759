/*
 * Holds settings and cached intermediate results for a geometric boolean operation: the cache
 * kind, a transformation that defaults to identity, a preferred cube width that defaults to zero,
 * and two disposable cached objects. Disposing this instance disposes both cached objects with it.
 */
using SyraVo;
using System;
using Resources;


namespace SyveVan;

/// <summary>
/// 幾何演算のいろいろをキャッシュしておく器．
/// </summary>
public class GeomBoolCache : IDisposable
{
    private bool disposed;

    private GeomBoolCacheEnum geomBoolCacheEnum;
    public GeomBoolCacheEnum GeomBoolCacheEnum {
        get { return geomBoolCacheEnum; }
        set { geomBoolCacheEnum = value; }
    }

    mat4d_t cvxTransformation = mat4d_t.Idt;
    public mat4d_t ConvexTransformation {
        get { return cvxTransformation; }
        set { cvxTransformation = value; }
    }

    double preferredCubeDiagonalWidth = 0.0;
    /// <summary>
    /// 幾何ブールの演算を行う際の，Cubeの対角幅の目標値．
    /// </summary>
    public double PreferredCubeWidth {
        get { return preferredCubeDiagonalWidth; }
        set { preferredCubeDiagonalWidth = value; }
    }

    CachedTris? cachedTris = null;
    public CachedTris? CachedTris {
        get { return cachedTris; }
        set { cachedTris = value; }
    }

    InitStickConvex? initStickConvex = null;
    public InitStickConvex? InitStickConvex {
        get { return initStickConvex; }
        set { initStickConvex = value; }
    }

    public override string ToString()
    {
        return $"{this.GeomBoolCacheEnum}{Strings.GetText115()}{this.PreferredCubeWidth}";
    }

    public GeomBoolCache(GeomBoolCacheEnum boolGeomCacheEnum)
    {
        this.GeomBoolCacheEnum = boolGeomCacheEnum;
    }

    #region AutoDispose

    /// <summary>
    /// The disposed flag makes repeated Dispose calls harmless, and the cached objects are released
    /// only on the disposing path. Replacing them through their setters does not dispose the
    /// previous instances.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposed) {
            if (disposing) {
                this.CachedTris?.Dispose();
                this.InitStickConvex?.Dispose();
            }
            disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
