/*
 * Defines the request and answer records for one geometry step exchanged with native code. Both
 * use sequential layout, so field order and widths are the binary contract.
 */
using SyraVo;
using System.Runtime.InteropServices;

namespace Hi.Machining
{
    [StructLayout(LayoutKind.Sequential)]
    public struct GeomStepRequest
    {
        /// <summary>
        /// Handles are held as long, so each takes eight bytes regardless of process bitness.
        /// </summary>
        public long cube_tree;
        public long attachment;
        public long operand;
        public mat4d_t convex_mat;
        public mat4d_t workpiece_to_tool_running;
        public mat4d_t seq_on_tool_running_pre;
        public mat4d_t seq_on_tool_running_cur;
        public vec3d_t moving_dir_on_tool_running;
        public double resolution;
        public double bottom_radius;
        public double actual_tip_feedrate_mmds;
        public int mode;
        public int step_index;
        /// <summary>
        /// Flags are ints rather than bools, which keeps the struct blittable, since bool fields
        /// are not.
        /// </summary>
        public int is_sweeping;
        public int build_products;
        public int build_engagement;
        public int chip_stock_truncation;
        /// <summary>
        /// The preceding double ends on an eight-byte boundary, and the six ints add 24 bytes, a
        /// multiple of eight, so no gap is inserted before this double.
        /// </summary>
        public double spring_back_allowance_mm;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GeomStepAnswer
    {
        public long products;
        public long engagement;
        public vec3d_t bbox_min;
        public vec3d_t bbox_max;
        public double contact_contours_area;
        public double plural_cutting_width_mm;
        public double mrr_mm3ds;
        public int has_substraction;
        public int is_touched;
        public int contour_count;
        public int point_count;
        public int substraction_bytes;
        public int contour_bytes;
        public int has_products;
        public int has_engagement;
        public int engagement_bytes;
        public int attached;
        public int spring_back_graze;
        /// <summary>
        /// The eleven preceding ints span 44 bytes after an eight-aligned double. This field brings
        /// that to 48, so the struct ends on an eight-byte boundary explicitly rather than through
        /// implicit padding.
        /// </summary>
        public int reserved;
    }
}
