/*
 * Holds plain 64-bit counters for one neighbour-level balancing run, each starting at zero as a
 * struct default. ToString interleaves every counter with a localized resource text, and the four
 * refusal-reason counters come after the overall refused count.
 */
using Resources;

namespace SyveVan;

/// <summary>木の隣接レベル均衡化の統計．</summary>
public struct CubeTreeBalanceStats
{
    public long SurfaceCells;
    public long Splits;
    public long MadeCells;
    public long RefusedCells;
    public long RefusedCannotExpand;
    public long RefusedSelfInconsistent;
    public long RefusedNeighbourMismatch;
    public long RefusedTPointBeyondRounding;

    public override string ToString()
    {
        return $"{SurfaceCells}{Strings.GetText97()}{Splits}{Strings.GetText98()}{MadeCells}{Strings.GetText99()}{RefusedCells}{Strings.GetText100()}"
            + $"{Strings.GetText101()}{RefusedCannotExpand}{Strings.GetText102()}{RefusedSelfInconsistent}{Strings.GetText103()}"
            + $"{Strings.GetText104()}{RefusedNeighbourMismatch}{Strings.GetText105()}{RefusedTPointBeyondRounding}{Strings.GetText106()}";
    }
}
