using SyraVo;

namespace Hi.Coloring
{
    /// <summary>
    /// Colours a value by where it lies between a lower and an upper bound: blue at the lower,
    /// green half way, red at the upper; values outside take the colour of the nearer bound.
    /// </summary>
    public class RangeColorRule
    {
        public RangeColorRule(double upper, double lower)
        {
            Upper = upper;
            Lower = lower;
        }

        public double Upper { get; }
        public double Lower { get; }

        public vec3d_t GetRgb(double value)
        {
            double t = Math.Clamp((value - Lower) / (Upper - Lower), 0, 1);
            return t < 0.5 ? new vec3d_t(0, 2 * t, 1 - 2 * t) : new vec3d_t(2 * t - 1, 2 - 2 * t, 0);
        }
    }
}
