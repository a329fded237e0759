// Stand-in for the renderer (the display engine, its drawings and picking). It draws nothing:
// a Bind keeps a record of what was displayed through it, so the displayees can run and be seen.
using System.Runtime.InteropServices;
using SyraVo;

namespace Hi.Disp
{
    /// <summary>Something that can be displayed through a <see cref="Bind"/>.</summary>
    public interface IDisplayee
    {
        void Display(Bind bind);
    }

    /// <summary>One thing displayed: its kind, vertex count, state and data.</summary>
    public sealed record DrawnItem(string Kind, int VertexCount, vec3d_t Rgb, int PickID, double LineWidth, mat4d_t Model,
        double[]? Data = null, IntPtr Native = default, string? Text = null);

    /// <summary>The model matrix stack of a bind.</summary>
    public class MatStack
    {
        private readonly Stack<mat4d_t> stack = new();

        public mat4d_t Top { get; private set; } = mat4d_t.Idt;

        /// <summary>Pushes the current matrix and applies <paramref name="mat"/> before it.</summary>
        public void PushMul(mat4d_t mat)
        {
            stack.Push(Top);
            Top = mat * Top;
        }

        public void Pop() => Top = stack.Pop();
    }

    /// <summary>The drawing state of one display pass, with the record of what it drew.</summary>
    public class Bind
    {
        private readonly Stack<vec3d_t> colors = new();

        /// <summary>The width lines are drawn with (set by LineWidthSwap).</summary>
        public static double LineWidth { get; internal set; } = 1;

        public List<DrawnItem> Drawn { get; } = new();
        public vec3d_t Rgb { get; set; } = new(1, 1, 1);
        public int PickID { get; set; }
        public float SparkleRate { get; set; }
        public MatStack ModelMatStack { get; } = new();

        public void PushColor() => colors.Push(Rgb);
        public void PopColor() => Rgb = colors.Pop();

        internal void Record(string kind, int vertexCount, double[]? data = null, IntPtr native = default, string? text = null) =>
            Drawn.Add(new DrawnItem(kind, vertexCount, Rgb, PickID, LineWidth, ModelMatStack.Top, data, native, text));
    }

    public class DispEngine
    {
        /// <summary>Changes when the GPU share group is replaced, so drawings must be rebuilt.</summary>
        public static ulong ShareGroupGeneration { get; set; }

        /// <summary>Runs the task off the caller's thread, as the engine's task queue would.</summary>
        public static void EnqueueTask(Task task) => task.Start(TaskScheduler.Default);

        /// <summary>No keyboard reaches the stand-in, so no key is ever pressed.</summary>
        public bool IsKeyPressed(string key) => false;

        public mat4d_t SketchView { get; set; } = mat4d_t.Idt;
    }

    /// <summary>An object that can be picked in the view, owning its picking mark.</summary>
    public class Pickable : IDisposable
    {
        private static int lastPickingId;

        protected unsafe Hi.Native.picking_mark_t* mark;

        public unsafe Pickable()
        {
            mark = (Hi.Native.picking_mark_t*)NativeMemory.AllocZeroed((nuint)sizeof(Hi.Native.picking_mark_t));
            mark->id = Interlocked.Increment(ref lastPickingId);
        }

        public unsafe int PickingID => mark == null ? 0 : mark->id;

        public virtual void OnMouseEnter(Hi.Native.ui_event_type e, DispEngine dispEngine) { }
        public virtual void OnMouseLeave(Hi.Native.ui_event_type e, DispEngine dispEngine) { }
        public virtual void OnMouseDown(Hi.Native.mouse_button_event_t e, DispEngine dispEngine) { }

        protected virtual unsafe void Dispose(bool disposing)
        {
            var m = mark;
            mark = null;
            if (m != null) NativeMemory.Free(m);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>The vertex layout of a drawing: positions only, or rgb, normal and position.</summary>
    public enum Stamp
    {
        Default,
        RgbTriangle,
    }

    /// <summary>Vertex data drawn as lines (mode 1) or triangles (mode 4).</summary>
    public class Drawing : IDisposable
    {
        private double[]? data;
        private readonly Stamp stamp;
        private readonly int mode;

        public Drawing(double[] data, Stamp stamp, int mode)
        {
            this.data = data;
            this.stamp = stamp;
            this.mode = mode;
        }

        public void Display(Bind bind)
        {
            var d = data;
            if (d == null) return;
            bind.Record(mode == 4 ? "triangles" : "lines", d.Length / (stamp == Stamp.RgbTriangle ? 9 : 3), d);
        }

        public static void Display(Bind bind, double[] data, Stamp stamp, int mode) => new Drawing(data, stamp, mode).Display(bind);

        public void Dispose() => data = null;
    }

    public static class DispUtil
    {
        /// <summary>Draws a native object (a cube tree, cached triangles) by its handle.</summary>
        public static void Display(IntPtr nativePtr, Bind bind) => bind.Record("native", 0, native: nativePtr);
    }

    public delegate void NativeExpandToBox3d(IntPtr ptr, ref box3d_t dst);

    public static class Box3dDispUtil
    {
        internal static double[] Edges(IEnumerable<box3d_t> boxes)
        {
            var data = new List<double>();
            foreach (var box in boxes)
                for (int e = 0; e < 12; e++)
                {
                    var s = SyveVan.WireCube.GetEdgeSegment3d(box, e);
                    data.AddRange(new[] { s.P0.x, s.P0.y, s.P0.z, s.P1.x, s.P1.y, s.P1.z });
                }
            return data.ToArray();
        }

        public static void DisplayLine(box3d_t box, Bind bind) => Drawing.Display(bind, Edges(new[] { box }), Stamp.Default, 1);

        public static void ExpandToBox3d(IntPtr ptr, NativeExpandToBox3d expand, ref box3d_t dst) => expand(ptr, ref dst);

        /// <summary>The boxes' edges as one line drawing.</summary>
        public static Drawing ToLineDraw(this IEnumerable<box3d_t> boxes, bool isStatic) => new(Edges(boxes), Stamp.Default, 1);
    }

    public static class Segment3dDispUtil
    {
        public static Drawing ToDrawing(List<Segment3d> segments, bool isStatic) =>
            new(segments.SelectMany(s => new[] { s.P0.x, s.P0.y, s.P0.z, s.P1.x, s.P1.y, s.P1.z }).ToArray(), Stamp.Default, 1);
    }

    public static class Tri3dDispUtil
    {
        /// <summary>The facets' edges as lines.</summary>
        public static Drawing ToLineDrawing(tri3d_t[] tris) =>
            new(tris.SelectMany(t => new[] { t.P0, t.P1, t.P1, t.P2, t.P2, t.P0 }).SelectMany(p => new[] { p.x, p.y, p.z }).ToArray(), Stamp.Default, 1);
    }

    public static class Vec3dDispUtil
    {
        public static void Display(Bind bind, vec3d_t[] points) =>
            bind.Record("points", points.Length, points.SelectMany(p => new[] { p.x, p.y, p.z }).ToArray());
    }

    public class StringDrawing
    {
        public static void Display(Bind bind, string text, vec3d_t pos, bool isStatic) =>
            bind.Record("text", 1, new[] { pos.x, pos.y, pos.z }, text: text);
    }
}

namespace Hi.Disp.Treat
{
    /// <summary>Sets the bind's colour until disposed.</summary>
    public class RgbSwap : IDisposable
    {
        private readonly Bind bind;
        private readonly vec3d_t prior;

        public RgbSwap(Bind bind, vec3d_t rgb)
        {
            this.bind = bind;
            prior = bind.Rgb;
            bind.Rgb = rgb;
        }

        public void Dispose() => bind.Rgb = prior;
    }

    /// <summary>Sets the line width until disposed.</summary>
    public class LineWidthSwap : IDisposable
    {
        private readonly double prior;

        public LineWidthSwap(double width)
        {
            prior = Bind.LineWidth;
            Bind.LineWidth = width;
        }

        public void Dispose() => Bind.LineWidth = prior;
    }
}

namespace Hi.Disp.Flag
{
    public class CubicalFlagDrawing
    {
        /// <summary>A flag of the given screen size at the model matrix's origin.</summary>
        public static void StaticDisplay(Bind bind, double size) => bind.Record("flag", 1, new[] { size });
    }
}

namespace Hi.Native
{
    public enum ui_event_type
    {
        None,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct mouse_button_event_t
    {
        public int button;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct picking_mark_t
    {
        public int id;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct bind_t
    {
        public IntPtr handle;
    }
}
