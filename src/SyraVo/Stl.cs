namespace SyraVo
{
    /// <summary>
    /// A triangle mesh: a list of facets.
    /// </summary>
    public class Stl
    {
        public List<tri3d_t> Tris { get; }

        public Stl(int capacity)
        {
            Tris = new List<tri3d_t>(capacity);
        }

        /// <summary>Adopts the list itself, without a copy.</summary>
        public Stl(List<tri3d_t> tris)
        {
            Tris = tris;
        }

        /// <summary>The box's 12 facets, facing outward.</summary>
        public Stl(box3d_t box) : this(12)
        {
            // Each face is given by the axis it is normal to and its side; its four corners run
            // counter-clockwise seen from outside.
            for (int axis = 0; axis < 3; axis++)
            {
                for (int side = 0; side < 2; side++)
                {
                    int u = (axis + 1) % 3, v = (axis + 2) % 3;
                    if (side == 0) (u, v) = (v, u);
                    vec3d_t Corner(int a, int b)
                    {
                        var p = new vec3d_t();
                        p[axis] = side == 1 ? box.Max[axis] : box.Min[axis];
                        p[u] = a == 1 ? box.Max[u] : box.Min[u];
                        p[v] = b == 1 ? box.Max[v] : box.Min[v];
                        return p;
                    }
                    Tris.Add(new tri3d_t(Corner(0, 0), Corner(1, 0), Corner(1, 1)));
                    Tris.Add(new tri3d_t(Corner(0, 0), Corner(1, 1), Corner(0, 1)));
                }
            }
        }

        /// <summary>Transforms every vertex in place (normals rebuilt) and returns this mesh.</summary>
        public Stl Transform(mat4d_t mat)
        {
            for (int i = 0; i < Tris.Count; i++)
            {
                var t = Tris[i];
                Tris[i] = new tri3d_t(t.P0 * mat, t.P1 * mat, t.P2 * mat);
            }
            return this;
        }
    }

    /// <summary>A profile point: height Z and radius R.</summary>
    public class PairZr
    {
        public double Z { get; }
        public double R { get; }

        public PairZr(double z, double r)
        {
            Z = z;
            R = r;
        }
    }

    /// <summary>
    /// A solid of revolution about z, given by its (Z, R) profile from bottom to top.
    /// </summary>
    public class Cylindroid : IGenStl
    {
        readonly List<PairZr> profile;

        public Cylindroid(IEnumerable<PairZr> profile)
        {
            this.profile = NormalizeProfile(profile);
        }

        /// <summary>
        /// The profile from bottom to top (reversed when it runs downward), without repeated
        /// consecutive points.
        /// </summary>
        public static List<PairZr> NormalizeProfile(IEnumerable<PairZr> profile)
        {
            var list = new List<PairZr>();
            foreach (var p in profile)
            {
                if (list.Count > 0 && list[^1].Z == p.Z && list[^1].R == p.R) continue;
                list.Add(p);
            }
            if (list.Count > 1 && list[0].Z > list[^1].Z) list.Reverse();
            return list;
        }

        public static Cylindroid GenCylinder(double height, double radius) =>
            new(new[] { new PairZr(0, radius), new PairZr(height, radius) });

        public static Cylindroid UnitCylinder => GenCylinder(1, 1);

        /// <summary>
        /// Revolves the profile in steps of the resolution's angle (5 degrees without one), closed
        /// at both ends by fans to the axis.
        /// </summary>
        public Stl GenStl(Resolution.IPolarResolution2d resolution)
        {
            double step = resolution?.AngleResolution_rad ?? MathUtil.ToRad(5);
            int n = Math.Max(3, (int)Math.Ceiling(2 * Math.PI / step));
            var stl = new Stl(n * 2 * profile.Count);
            vec3d_t At(PairZr p, int i) => new(p.R * Math.Cos(2 * Math.PI * i / n), p.R * Math.Sin(2 * Math.PI * i / n), p.Z);
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n; // the last step closes on ring point 0 itself, so the seam edges match exactly
                if (profile.Count > 0 && profile[0].R > 0)
                    stl.Tris.Add(new tri3d_t(new vec3d_t(0, 0, profile[0].Z), At(profile[0], j), At(profile[0], i)));
                for (int k = 0; k + 1 < profile.Count; k++)
                {
                    PairZr a = profile[k], b = profile[k + 1];
                    if (a.R > 0) stl.Tris.Add(new tri3d_t(At(a, i), At(a, j), At(b, j)));
                    if (b.R > 0) stl.Tris.Add(new tri3d_t(At(a, i), At(b, j), At(b, i)));
                }
                if (profile.Count > 0 && profile[^1].R > 0)
                    stl.Tris.Add(new tri3d_t(new vec3d_t(0, 0, profile[^1].Z), At(profile[^1], i), At(profile[^1], j)));
            }
            return stl;
        }
    }
}
