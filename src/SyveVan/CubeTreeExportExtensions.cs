using System.Collections.Generic;
using SyraVo;

namespace SyveVan;

/// <summary>
/// <see cref="CubeTree"/> のアイソサーフェスを STL（<see cref="Stl"/> = <see cref="tri3d_t"/> の列）へ書き出す拡張メソッド群．
/// </summary>
public static class CubeTreeExportExtensions
{
    /// <summary>
    /// 木のアイソサーフェスを STL に書き出す．成功したか否かを返り値で知らせる．
    /// 成功時は各要素 <see cref="tri3d_t.GetNormalRebuilt"/> 済み．
    /// </summary>
    public static bool TryToStl(this CubeTree cubeTree, double resolution, out Stl? stl)
    => cubeTree.TryToStl(resolution, false, out stl);

    /// <summary>木のアイソサーフェスを STL に書き出す．失敗時は空の <see cref="Stl"/> を返す．</summary>
    public static Stl ToStl(this CubeTree cubeTree, double resolution = 0.0)
    => cubeTree.TryToStl(resolution, out Stl? stl)
        ? stl!
        : new Stl(new List<tri3d_t>());

    /// <summary>木のアイソサーフェスを STL に書き出す．失敗時は空の <see cref="Stl"/> を返す．</summary>
    public static Stl ToStl(this CubeTree cubeTree, double resolution, bool balanceNeighbourLevels)
    => cubeTree.TryToStl(resolution, balanceNeighbourLevels, out Stl? stl)
        ? stl!
        : new Stl(new List<tri3d_t>());

    /// <summary>
    /// 木のアイソサーフェスを STL に書き出す．成功したか否かを返り値で知らせる．
    /// 成功時は各要素 <see cref="tri3d_t.GetNormalRebuilt"/> 済み．
    /// </summary>
    public static bool TryToStl(this CubeTree cubeTree, double resolution, bool balanceNeighbourLevels, out Stl? stl)
    {
        // Cleared first so that every failure path leaves the out value null rather than a stale
        // mesh.
        stl = null;
        if (!cubeTree.TryGetTris(resolution, balanceNeighbourLevels, out var tris)) return false;
        // Normals are rebuilt in place on the same list, so the returned Stl owns this list and no
        // copy is made.
        for (var i = 0; i < tris.Count; i++) {
            tris[i] = tris[i].GetNormalRebuilt();
        }
        stl = new Stl(tris);
        return true;
    }
}
