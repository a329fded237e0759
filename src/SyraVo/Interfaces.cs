namespace SyraVo
{
    public interface IExpandToBox3d
    {
        /// <summary>Expands <paramref name="dst"/> to cover this object.</summary>
        void ExpandToBox3d(ref box3d_t dst);
    }

    public interface IGetStl
    {
        Stl GetStl();
    }

    public interface IGenStl
    {
        /// <summary>Generates a mesh; a null resolution means the implementer's default.</summary>
        Stl GenStl(Resolution.IPolarResolution2d resolution);
    }

    public interface IGetZrContour
    {
        IList<PairZr> GetZrContour(double latitudeAngleResolution_rad);
    }

    public interface IGetDiameter
    {
        double Diameter_mm { get; }
    }

    public interface IGetFluteHeight
    {
        double FluteHeight_mm { get; }
    }

    public static class MathUtil
    {
        public static double ToRad(this double deg) => deg * Math.PI / 180;
        public static double ToDeg(this double rad) => rad * 180 / Math.PI;
    }

    public static class GeomUtil
    {
        /// <summary>The box of <paramref name="src"/>, or null when it covers nothing finite.</summary>
        public static box3d_t? GetBox3d(IExpandToBox3d src)
        {
            var box = box3d_t.ReversedPoleBox;
            src.ExpandToBox3d(ref box);
            return box.IsFinite ? box : null;
        }
    }

    public static class StlUtil
    {
        /// <summary>A drawing of the mesh's facets (positions only, drawn as triangles).</summary>
        public static Hi.Disp.Drawing ToFaceDrawing(Stl stl)
        {
            var data = new double[stl.Tris.Count * 9];
            int i = 0;
            foreach (var t in stl.Tris)
                foreach (var p in new[] { t.P0, t.P1, t.P2 })
                {
                    data[i++] = p.x;
                    data[i++] = p.y;
                    data[i++] = p.z;
                }
            return new Hi.Disp.Drawing(data, Hi.Disp.Stamp.Default, 4);
        }
    }
}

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
