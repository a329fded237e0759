/*
 * Carries a linear step in millimetres and an angle step in radians for mesh generation. The
 * values are stored as given, without checks.
 */
namespace SyraVo.Resolution
{
    public interface IPolarResolution2d
    {
        double LinearResolution_mm { get; }
        double AngleResolution_rad { get; }
    }

    public class PolarResolution2d : IPolarResolution2d
    {
        public double LinearResolution_mm { get; }
        public double AngleResolution_rad { get; }

        public PolarResolution2d(double linearResolution_mm, double angleResolution_rad)
        {
            LinearResolution_mm = linearResolution_mm;
            AngleResolution_rad = angleResolution_rad;
        }
    }
}
