namespace SyraVo
{
    /// <summary>
    /// A facet as an STL file holds it: the normal, then three vertices (96 bytes).
    /// </summary>
    public struct tri3d_t
    {
        public vec3d_t Normal;
        public vec3d_t P0;
        public vec3d_t P1;
        public vec3d_t P2;

        public tri3d_t(tri3d_t src)
        {
            this = src;
        }

        /// <summary>The facet through the three points, with its normal from their winding.</summary>
        public tri3d_t(vec3d_t p0, vec3d_t p1, vec3d_t p2)
        {
            P0 = p0;
            P1 = p1;
            P2 = p2;
            Normal = default;
            Normal = GetNormalRebuilt().Normal;
        }

        /// <summary>A copy whose normal is recomputed from the vertices (zero for a degenerate facet).</summary>
        public tri3d_t GetNormalRebuilt()
        {
            var r = this;
            var n = vec3d_t.Cross(P1 - P0, P2 - P0);
            double len = n.Norm;
            r.Normal = len > 0 ? n * (1 / len) : default;
            return r;
        }

        public override string ToString() => $"{{{P0}, {P1}, {P2}}}";
    }
}
