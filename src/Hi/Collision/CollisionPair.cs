/*
 * Defines a collision flag enum and two sequential-layout structs. Their field order and widths
 * form the binary layout shared with native code, so reordering or resizing a field breaks
 * interop.
 */
using System.Runtime.InteropServices;
using SyraVo;
namespace Hi.Collision
{
    public enum CollisionFlag
    {
        Collision = 0,
        MAY_INSIDE_SAFE_DISTANCE = 1,
        OUTSIDE_SAFE_DISTANCE = 2,
        UNDEFINED = 3,
        _IGNORED = 4,
    }/* public enum CollisionFlag */

    [StructLayout(LayoutKind.Sequential)]
    public struct CollisionPairAnswer
    {
        public SyraVo.mat4d_t mat_ab;

        /// <summary>
        /// Stored as a plain int rather than CollisionFlag, so the field keeps a fixed four-byte
        /// width in the native layout.
        /// </summary>
        public int flag;
        public int state;
    }/* public struct CollisionPairAnswer */

    [StructLayout(LayoutKind.Sequential)]
    public struct CollisionPairRecord
    {
        public mat4d_t last_mat_ab;
        public double safe_distance;
        public long anchor_a;
        public long anchor_b;
        public int collidable_a;
        public int collidable_b;
        public int memo_flag;
        public int reserved;//内存对齐 0
    }/*  struct CollisionPairRecord */
}
