using System.IO;

namespace SyraVo
{
    /// <summary>
    /// A point or vector of three doubles; 24 bytes, laid out as the native vec3d.
    /// </summary>
    public struct vec3d_t
    {
        public double x;
        public double y;
        public double z;

        public vec3d_t(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Component axis gets a, the next axis (axis+1)%3 gets b and the one after gets c.
        /// </summary>
        public vec3d_t(int axis, double a, double b, double c) : this()
        {
            this[axis] = a;
            this[(axis + 1) % 3] = b;
            this[(axis + 2) % 3] = c;
        }

        public vec3d_t(vec3f_t src) : this(src.x, src.y, src.z) { }

        /// <summary>Reads the three doubles that <see cref="WriteBin"/> writes.</summary>
        public vec3d_t(BinaryReader reader) : this(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()) { }

        public double this[int axis]
        {
            get => axis switch { 0 => x, 1 => y, 2 => z, _ => throw new IndexOutOfRangeException() };
            set
            {
                switch (axis)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public void WriteBin(BinaryWriter writer)
        {
            writer.Write(x);
            writer.Write(y);
            writer.Write(z);
        }

        public static vec3d_t operator +(vec3d_t a, vec3d_t b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static vec3d_t operator -(vec3d_t a, vec3d_t b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static vec3d_t operator *(vec3d_t a, double s) => new(a.x * s, a.y * s, a.z * s);

        /// <summary>The point as a row vector times the matrix: [x y z 1] * m.</summary>
        public static vec3d_t operator *(vec3d_t p, mat4d_t m) => new(
            p.x * m.m[0] + p.y * m.m[4] + p.z * m.m[8] + m.m[12],
            p.x * m.m[1] + p.y * m.m[5] + p.z * m.m[9] + m.m[13],
            p.x * m.m[2] + p.y * m.m[6] + p.z * m.m[10] + m.m[14]);

        public static vec3d_t Cross(vec3d_t a, vec3d_t b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public double Norm => Math.Sqrt(x * x + y * y + z * z);

        public bool IsFinite => double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z);

        public override string ToString() => FormattableString.Invariant($"({x}, {y}, {z})");
    }

    /// <summary>
    /// Three floats; 12 bytes, the native colour layout.
    /// </summary>
    public struct vec3f_t
    {
        public float x;
        public float y;
        public float z;

        public vec3f_t(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>Narrows each component to float precision.</summary>
        public vec3f_t(vec3d_t src) : this((float)src.x, (float)src.y, (float)src.z) { }
    }
}
