namespace SyraVo
{
    /// <summary>
    /// An axis-aligned box (48 bytes: Min, then Max).
    /// </summary>
    public struct box3d_t : IExpandToBox3d
    {
        public vec3d_t Min;
        public vec3d_t Max;

        public box3d_t(vec3d_t min, vec3d_t max)
        {
            Min = min;
            Max = max;
        }

        public box3d_t(double x0, double y0, double z0, double x1, double y1, double z1)
            : this(new vec3d_t(x0, y0, z0), new vec3d_t(x1, y1, z1)) { }

        public box3d_t(box3d_t src) : this(src.Min, src.Max) { }

        /// <summary>[0,1]^3.</summary>
        public static box3d_t UnitBox => new(0, 0, 0, 1, 1, 1);

        /// <summary>Min at +inf and Max at -inf, so expanding it by anything gives that thing's box.</summary>
        public static box3d_t ReversedPoleBox => new(
            double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity,
            double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);

        public vec3d_t Center => (Min + Max) * 0.5;

        public bool IsFinite => Min.IsFinite && Max.IsFinite;

        /// <summary>
        /// The view that looks at the box's front (along +y, z up), centred on the box and scaled
        /// so that its diagonal spans 2.
        /// </summary>
        public mat4d_t FrontView
        {
            get
            {
                double diagonal = (Max - Min).Norm;
                var look = new mat4d_t(new AxisAngle4d(new vec3d_t(1, 0, 0), -Math.PI / 2));
                return new mat4d_t(Center * -1) * new mat4d_t(diagonal > 0 ? 2 / diagonal : 1) * look;
            }
        }

        public void ExpandToBox3d(ref box3d_t dst) => dst = dst.Expanded(this);

        public box3d_t Expanded(vec3d_t p) => new(
            Math.Min(Min.x, p.x), Math.Min(Min.y, p.y), Math.Min(Min.z, p.z),
            Math.Max(Max.x, p.x), Math.Max(Max.y, p.y), Math.Max(Max.z, p.z));

        public box3d_t Expanded(box3d_t b) => Expanded(b.Min).Expanded(b.Max);

        public box3d_t Expanded(IEnumerable<vec3d_t> points)
        {
            var r = this;
            foreach (var p in points) r = r.Expanded(p);
            return r;
        }

        public override string ToString() => $"[{Min}, {Max}]";
    }

    /// <summary>A line segment between two points.</summary>
    public class Segment3d
    {
        public vec3d_t P0;
        public vec3d_t P1;

        public Segment3d(vec3d_t p0, vec3d_t p1)
        {
            P0 = p0;
            P1 = p1;
        }
    }
}
