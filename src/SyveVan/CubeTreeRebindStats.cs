/*
 * Counters for one node rebinding pass; ToString interleaves the four values with localized
 * resource texts in field order.
 */
using Resources;

namespace SyveVan;

/// <summary>木の節点の再結び付けの統計．</summary>
public struct CubeTreeRebindStats
{
    public long Nodes;
    public long Rebound;
    public long Unknown;
    public long Nulls;

    public override string ToString()
    {
        return $"{Nodes}{Strings.GetText111()}{Rebound}{Strings.GetText112()}{Unknown}{Strings.GetText113()}{Nulls}{Strings.GetText114()}";
    }
}
