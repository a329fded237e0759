/*
 * Supporting types for CubeTree: a bit-valued cache option enum, an interface supplying an
 * InitStickConvex, a node and value pair, and a helper that copies native defect data into managed
 * objects.
 */
using Hi.Collision;
using Hi.Execution;
using SyraVo;
using Hi.Machining;
using System.Collections.Frozen;
using System.Text.Json.Serialization;

namespace SyveVan
{
    public enum GeomBoolCacheEnum
    {
        /// <summary>
        /// Each value is a distinct bit, so values can be combined with bitwise OR.
        /// </summary>
        CachedTris = 1 << 0,
        StickConvex = 1 << 1,
    }//public enum GeomBoolCacheEnum
    public interface IGetInitStickConvex : Machining.IVolumeRemover
    {
        InitStickConvex GetInitStickConvex();
    }
    public struct node_diff_t
    {
        public nint node;
        public double diff;
    }

    public partial class CubeTree
    {
        /// <summary>
        /// Copies one defect node out of the native callback's buffers, which live only during the
        /// callback.
        /// </summary>
        private static unsafe DefectNodeInfo ToDefectNodeInfo(box3d_t* box_p, int level, DefectTriWireInfoInterop* triWireInfos, long triWireCount)
        {
            // Dereferencing box_p copies the box by value, so the managed node stays valid after
            // the native buffer goes away.
            var node = new DefectNodeInfo { Box = *box_p, Level = level };
            // Copies each interop record field by field. If triWireCount is zero or negative,
            // nothing is added. The pointer is indexed without bounds checks, so it must hold at
            // least triWireCount entries.
            for (long i = 0; i < triWireCount; i++)
            {
                node.TriWireInfos.Add(new DefectNodeInfo.TriWireInfo {
                    Tri = triWireInfos[i].Tri,
                    EdgeIndex = triWireInfos[i].EdgeIndex,
                    TriWireRelation = triWireInfos[i].TriWireRelation,
                });
            }
            return node;
        }
    }
}
