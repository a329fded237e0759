/*
 * Shows tree nodes that have inf defects. The constructor turns node infos into boxes and edge
 * segments; Display lazily builds edge and face drawings from them and draws them with a flag at
 * each box centre; ReportTo sends matching messages. At most MaxReportedDefects nodes are turned
 * into geometry or listed, though the full count is still reported. Display and Dispose share one
 * lock, so drawings are never disposed while they are being rebuilt or drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Hi.Common.Messages;
using Hi.Disp;
using Hi.Disp.Flag;
using Hi.Disp.Treat;
using SyraVo;
using Resources;

namespace SyveVan;

/// <summary>
/// 木の inf 欠陥を持つ節点を示す表示物．
/// 欠陥ボックスの辺と面を描き，中心に旗を立てる．
/// </summary>
public class InfDefectDisplayee : IDisplayee, IExpandToBox3d, IDisposable
{
    /// <summary>
    /// Caps both the drawn geometry and the per-box messages. With 250 defects, 200 boxes are drawn
    /// and reported, and a final message states 200 of 250.
    /// </summary>
    const int MaxReportedDefects = 200;

    readonly List<CubeTree.InfNodeInfo> nodeInfoList;
    /// <summary>見つかった欠陥節点の情報．</summary>
    public List<CubeTree.InfNodeInfo> NodeInfoList {
        get { return nodeInfoList; }
    }

    /// <summary>欠陥節点の箱（先頭 <see cref="MaxReportedDefects"/> 件）．</summary>
    public List<box3d_t> DefectBoxes { get; private set; }

    // 欠陥の辺の線分と，表示用の描画物．
    List<Segment3d>? defectBoxSegments;
    Drawing? defectEdgeDrawing;
    Drawing? defectFaceDrawing;

    readonly object displayLock = new();
    ulong builtShareGroupGeneration;
    bool disposed;

    /// <summary>欠陥があるか．</summary>
    public bool HasDefects => NodeInfoList?.Count > 0;

    /// <summary>nodeInfoList から組み立てる．null や空は欠陥なし．</summary>
    public InfDefectDisplayee(List<CubeTree.InfNodeInfo>? nodeInfoList)
    {
        this.nodeInfoList = nodeInfoList ?? new List<CubeTree.InfNodeInfo>();
        // With no defects, DefectBoxes and the segment list stay null. Display returns before
        // touching them, and ExpandToBox3d checks for null.
        if (!HasDefects) return;

        this.DefectBoxes = NodeInfoList.Take(MaxReportedDefects).Select(n => n.Box).ToList();
        // Each node contributes one segment per entry in its InfEdgeIndices, so a node with three
        // flagged edges adds three segments, while its whole box still goes into DefectBoxes.
        this.defectBoxSegments = NodeInfoList.Take(MaxReportedDefects)
            .SelectMany(n => n.InfEdgeIndices.Select(i => WireCube.GetEdgeSegment3d(n.Box, i)))
            .ToList();
    }

    /// <summary>欠陥の件数と各欠陥箱をメッセージとして送る．</summary>
    public void ReportTo(IProgress<IMessage>? messageProgress)
    {
        if (!HasDefects) {
            MessageUtil.SystemSuccess(messageProgress, Strings.GetText116(), Strings.GetText117(), null);
            return;
        }
        MessageUtil.ValidationWarningFmt(messageProgress, Strings.GetText118(), FormattableStringFactory.Create(Strings.GetText119(), NodeInfoList.Count), null);
        foreach (var b in DefectBoxes) {
            MessageUtil.ValidationWarningFmt(messageProgress, Strings.GetText120(), FormattableStringFactory.Create(Strings.GetText121(), b), null);
        }
        if (NodeInfoList.Count > MaxReportedDefects)
            MessageUtil.ValidationWarningFmt(messageProgress, Strings.GetText122(), FormattableStringFactory.Create(Strings.GetText123(), MaxReportedDefects, NodeInfoList.Count), null);
    }

    public void Display(Bind bind)
    {
        if (!HasDefects) return;
        lock (displayLock) {
            if (disposed || DefectBoxes == null) return;
            ulong currentGen = DispEngine.ShareGroupGeneration;
            // Drawings are rebuilt when they are missing or when DispEngine.ShareGroupGeneration
            // has changed since they were built, and the old ones are disposed first.
            if (this.defectEdgeDrawing == null || this.defectFaceDrawing == null || builtShareGroupGeneration != currentGen) {
                this.defectEdgeDrawing?.Dispose();
                this.defectFaceDrawing?.Dispose();
                this.defectEdgeDrawing = Segment3dDispUtil.ToDrawing(this.defectBoxSegments!, true);
                this.defectFaceDrawing = Box3dDispUtil.ToLineDraw(DefectBoxes, true);
                builtShareGroupGeneration = currentGen;
            }
            // The drawing below also runs under the lock, so a concurrent Dispose cannot dispose
            // these instances while they are shown.
            // 欠陥の辺を赤で描く．
            using (new RgbSwap(bind, new vec3d_t(1, 0, 0)))
            using (new LineWidthSwap(2.0)) {
                this.defectEdgeDrawing.Display(bind);
            }
            // 欠陥ボックスを紫で描き，中心に旗を立てる．
            using (new RgbSwap(bind, new vec3d_t(1, 0, 1))) {
                using (new LineWidthSwap(1.0)) {
                    this.defectFaceDrawing.Display(bind);
                }
                foreach (var box in DefectBoxes) {
                    // Each flag is drawn after the model matrix is translated to the box centre,
                    // and Pop restores the matrix so the next box starts from the same base.
                    bind.ModelMatStack.PushMul(new mat4d_t(box.Center));
                    CubicalFlagDrawing.StaticDisplay(bind, 16.0);
                    bind.ModelMatStack.Pop();
                }
            }
        }
    }

    public void ExpandToBox3d(ref box3d_t dst)
    {
        // Takes DefectBoxes into a local once, so the loop keeps the same list even if Dispose
        // sets the property to null meanwhile. With no defects, dst is left unchanged.
        var boxes = DefectBoxes;
        if (boxes != null) {
            foreach (var b in boxes) b.ExpandToBox3d(ref dst);
        }
    }

    /// <summary>
    /// Runs under the same lock as Display so drawings are not disposed while they are being
    /// rebuilt or drawn.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        lock (displayLock) {
            if (!disposed) {
                if (disposing) {
                    this.defectEdgeDrawing?.Dispose();
                    this.defectEdgeDrawing = null;
                    this.defectFaceDrawing?.Dispose();
                    this.defectFaceDrawing = null;
                    this.defectBoxSegments = null;
                    // Clearing DefectBoxes makes Display and ExpandToBox3d skip drawing and
                    // expansion after disposal.
                    DefectBoxes = null!;
                }
                disposed = true;
            }
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
    }
}
