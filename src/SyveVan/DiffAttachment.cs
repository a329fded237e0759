/*
 * Pickable attachment that carries one double difference value, set at construction and changeable
 * later through Diff. The base receives fixed arguments, and disposal only forwards to the base.
 */
using SyraVo;
using Hi.Disp;

namespace SyveVan;

/// <summary>
/// 差分値を持つ付属物．
/// </summary>
public class DiffAttachment : CbtrPickable
{
    double diff;
    /// <summary>　差分値．</summary>
    public double Diff {
        get { return diff; }
        set { diff = value; }
    }

    /// <summary>生成用コンストラクタ．　差分値を引数とする．</summary>
    public DiffAttachment(double diff)
    : base(new vec3f_t(1, 1, 1), 1)
    {
        this.Diff = diff;
    }
    #region AutoDispose

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
    }
    #endregion
}
