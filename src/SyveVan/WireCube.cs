/*
 * Describes a unit cube for display, together with helpers that number its 8 corners and 12 edges
 * by bits. A corner index uses bit 0 for x, bit 1 for y and bit 2 for z. An edge index keeps its
 * axis in bits 2 to 3 and the positions on the other two axes in bits 0 and 1. GetCorner,
 * GetCornerVertex and GetEdgeSegment3d apply this numbering to turn an edge index into real box
 * points. Display draws the cube with labels in the same numbering.
 */
namespace SyveVan;

using Hi.Disp;
using SyraVo;
using Resources;

public class WireCube : IDisplayee, IExpandToBox3d
{
    /// <summary>
    /// Edge index bits: bits 2-3 give the axis, bit 0 sets the next axis (dir+1)%3, bit 1 the one
    /// after. Example: edge 6 gives dir 1, th1 = X, so corners 1 (head) and 3 (tail).
    /// </summary>
    public static int GetCorner(int edgeIndex, bool isTail)
    {
        var dir = edgeIndex >> 2;
        var th0 = (dir + 1) % 3;
        var th1 = (dir + 2) % 3;
        return (isTail ? 1 << dir : 0) | ((edgeIndex & 1) != 0 ? 1 << th0 : 0) | ((edgeIndex & 0b10) != 0 ? 1 << th1 : 0);
    }

    /// <summary>
    /// Each set bit chooses Max on its axis. For example, corner 5 (101) gives (Max.x, Min.y,
    /// Max.z).
    /// </summary>
    public static vec3d_t GetCornerVertex(box3d_t box, int corner)
    {
        return new vec3d_t(
            (corner & 1) != 0 ? box.Max.x : box.Min.x,
            (corner & 0b10) != 0 ? box.Max.y : box.Min.y,
            (corner & 0b100) != 0 ? box.Max.z : box.Min.z);
    }

    public static Segment3d GetEdgeSegment3d(box3d_t box, int edgeIndex)
    {
        // The head has the bit of the edge's own axis clear and the tail has it set, so the
        // segment points toward +dir.
        var head = GetCorner(edgeIndex, false);
        var tail = GetCorner(edgeIndex, true);
        return new(GetCornerVertex(box, head), GetCornerVertex(box, tail));
    }

    public static int GetDir(int edgeIndex)
    {
        return edgeIndex >> 2;
    }
    /// <summary>
    /// This is the inverse of the bit split in GetCorner. It expects dir in the range 0 to 2 and
    /// th0 and th1 as 0 or 1, which gives 0 to 11. Larger values would spill into the neighbouring
    /// fields.
    /// </summary>
    public static int GetEdgeIndex(int dir, int th0, int th1)
    {
        return (dir << 2) | (th1 << 1) | th0;
    }
    public void Display(Bind bind)
    {
        Box3dDispUtil.DisplayLine(box3d_t.UnitBox, bind);

        // bind.Rgb is set before each group, so every label in a group takes that colour.
        bind.Rgb = new vec3d_t(0.9, 0.9, 1);
        for (int i = 0; i < 8; ++i)
        {
            var v = new vec3d_t((i & 0b1) != 0 ? 1 : 0, (i & 0b10) != 0 ? 1 : 0, (i & 0b100) != 0 ? 1 : 0);
            StringDrawing.Display(bind, $"{Strings.GetText137()}{i}{Strings.GetText138()}{Convert.ToString(i, 2).PadLeft(3, '0')}", v, false);
        }
        bind.Rgb = new vec3d_t(0, 1, 1);
        for (int i = 0; i < 12; ++i)
        {
            int dir = i / 4;
            vec3d_t p = default;
            // Each edge label sits at the edge midpoint. For example, i=5 gives dir 1, and bit 0
            // puts z at 1, so the label is at (0, 0.5, 1).
            p[dir] = 0.5;
            if ((i & 0b1) != 0)
            {
                p[(dir + 1) % 3] = 1;
            }
            if ((i & 0b10) != 0)
            {
                p[(dir + 2) % 3] = 1;
            }
            StringDrawing.Display(bind, $"{Strings.GetText137()}{i}{Strings.GetText138()}{i / 4}{Strings.GetText139()}{Convert.ToString(i % 4, 2).PadLeft(2, '0')}", p, false);
        }
        bind.Rgb = new vec3d_t(0.3, 1, 0);
        for (int i = 0; i < 12; ++i)
        {
            int dir = i / 4;
            bool th0 = (i & 0b10) != 0;
            vec3d_t p = default;
            // Here the label and marker lie on the plane where the dir coordinate is 0 or 1, and
            // bit 1 of i chooses which.
            p[dir] = th0 ? 1 : 0;
            if ((i & 0b1) == 0)
            {
                p[(dir + 1) % 3] = 0.2;
                p[(dir + 2) % 3] = 0.5;
                StringDrawing.Display(bind, $"{Strings.GetText137()}{i}{Strings.GetText138()}{i / 4}{Strings.GetText139()}{Convert.ToString(i % 4, 2).PadLeft(2, '0')}", p, false);
                Vec3dDispUtil.Display(bind, [new(dir, th0 ? 1 : 0, 0, 0.5), new(dir, th0 ? 1 : 0, 1, 0.5)]);
            }
            else
            {
                p[(dir + 1) % 3] = 0.5;
                p[(dir + 2) % 3] = 0.2;
                StringDrawing.Display(bind, $"{Strings.GetText137()}{i}{Strings.GetText138()}{i / 4}{Strings.GetText139()}{Convert.ToString(i % 4, 2).PadLeft(2, '0')}", p, false);
                Vec3dDispUtil.Display(bind, [new(dir, th0 ? 1 : 0, 0.5, 0), new(dir, th0 ? 1 : 0, 0.5, 1)]);
            }
        }
    }
    /// <summary>
    /// Always grows dst by the unit box, because Display draws in unit-box coordinates.
    /// </summary>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        box3d_t.UnitBox.ExpandToBox3d(ref dst);
    }
}
