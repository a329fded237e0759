using System.Runtime.CompilerServices;

namespace SyraVo
{
    /// <summary>
    /// A 4x4 affine matrix of 16 row-major doubles (128 bytes). Points are row vectors,
    /// p' = [x y z 1] * M, so the translation sits in m[12..14] and A * B applies A first.
    /// </summary>
    public struct mat4d_t
    {
        [InlineArray(16)]
        public struct Elements
        {
            private double e0;
        }

        public Elements m;

        /// <summary>A translation by <paramref name="translation"/>.</summary>
        public mat4d_t(vec3d_t translation) : this(1.0)
        {
            m[12] = translation.x;
            m[13] = translation.y;
            m[14] = translation.z;
        }

        /// <summary>A uniform scale by <paramref name="uniformScale"/>.</summary>
        public mat4d_t(double uniformScale)
        {
            m[0] = m[5] = m[10] = uniformScale;
            m[15] = 1;
        }

        /// <summary>A rotation by the right-hand rule about the axis through the origin.</summary>
        public mat4d_t(AxisAngle4d rotation) : this(1.0)
        {
            var a = rotation.Axis;
            double n = a.Norm;
            if (n == 0) return;
            double x = a.x / n, y = a.y / n, z = a.z / n;
            double c = Math.Cos(rotation.Angle_rad), s = Math.Sin(rotation.Angle_rad), t = 1 - c;
            // The transpose of the column-vector rotation, since points are row vectors here.
            m[0] = t * x * x + c; m[1] = t * x * y + s * z; m[2] = t * x * z - s * y;
            m[4] = t * x * y - s * z; m[5] = t * y * y + c; m[6] = t * y * z + s * x;
            m[8] = t * x * z + s * y; m[9] = t * y * z - s * x; m[10] = t * z * z + c;
        }

        public static mat4d_t Idt => new(1.0);

        public bool IsFinite
        {
            get
            {
                for (int i = 0; i < 16; i++)
                    if (!double.IsFinite(m[i])) return false;
                return true;
            }
        }

        public static mat4d_t operator *(mat4d_t a, mat4d_t b)
        {
            var r = new mat4d_t();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++) sum += a.m[i * 4 + k] * b.m[k * 4 + j];
                    r.m[i * 4 + j] = sum;
                }
            return r;
        }

        /// <summary>The inverse by Gauss-Jordan elimination; all NaN when the matrix is singular.</summary>
        public mat4d_t GetInverse()
        {
            var a = this;
            var r = Idt;
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < 4; row++)
                    if (Math.Abs(a.m[row * 4 + col]) > Math.Abs(a.m[pivot * 4 + col])) pivot = row;
                double p = a.m[pivot * 4 + col];
                if (p == 0 || !double.IsFinite(p))
                {
                    for (int i = 0; i < 16; i++) r.m[i] = double.NaN;
                    return r;
                }
                for (int k = 0; k < 4; k++)
                {
                    (a.m[col * 4 + k], a.m[pivot * 4 + k]) = (a.m[pivot * 4 + k], a.m[col * 4 + k]);
                    (r.m[col * 4 + k], r.m[pivot * 4 + k]) = (r.m[pivot * 4 + k], r.m[col * 4 + k]);
                }
                for (int k = 0; k < 4; k++)
                {
                    a.m[col * 4 + k] /= p;
                    r.m[col * 4 + k] /= p;
                }
                for (int row = 0; row < 4; row++)
                {
                    if (row == col) continue;
                    double f = a.m[row * 4 + col];
                    for (int k = 0; k < 4; k++)
                    {
                        a.m[row * 4 + k] -= f * a.m[col * 4 + k];
                        r.m[row * 4 + k] -= f * r.m[col * 4 + k];
                    }
                }
            }
            return r;
        }

        /// <summary>This matrix without its translation.</summary>
        public mat4d_t NoTransMat
        {
            get
            {
                var r = this;
                r.m[12] = r.m[13] = r.m[14] = 0;
                return r;
            }
        }

        /// <summary>The uniform scale of the linear part: the cube root of its determinant's size.</summary>
        public double MatScale => Math.Cbrt(Math.Abs(
            m[0] * (m[5] * m[10] - m[6] * m[9]) - m[1] * (m[4] * m[10] - m[6] * m[8]) + m[2] * (m[4] * m[9] - m[5] * m[8])));

        /// <summary>This matrix with its linear part scaled by <paramref name="scale"/>.</summary>
        public mat4d_t GetScaleMat(double scale)
        {
            var r = this;
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++) r.m[row * 4 + col] *= scale;
            return r;
        }
    }

    /// <summary>A rotation given by an axis and an angle in radians.</summary>
    public struct AxisAngle4d
    {
        public vec3d_t Axis;
        public double Angle_rad;

        public AxisAngle4d(vec3d_t axis, double angle_rad)
        {
            Axis = axis;
            Angle_rad = angle_rad;
        }
    }
}
