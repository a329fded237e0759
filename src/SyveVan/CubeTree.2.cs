using Hi.Collision;
using Hi.Execution;
using SyraVo;
using Hi.Machining;
using System.Collections.Frozen;
using System.Text.Json.Serialization;

namespace SyveVan
{
    /// <summary>
    /// Bit flags: values can be combined with bitwise OR, so each new member needs its own unused
    /// bit.
    /// </summary>
    public enum GeomBoolCacheEnum
    {
        CachedTris = 1 << 0,
        StickConvex = 1 << 1,
    }//public enum GeomBoolCacheEnum
    public interface IGetInitStickConvex : Machining.IVolumeRemover
    {
        InitStickConvex GetInitStickConvex();
    }
    /// <summary>
    /// Field order and types should match the native layout, because nint keeps the node pointer at
    /// platform width.
    /// </summary>
    public struct node_diff_t
    {
        public nint node;
        public double diff;
    }
}
