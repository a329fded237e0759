namespace SyraVo
{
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
