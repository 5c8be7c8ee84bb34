using System;

namespace Cobalt
{
    /// <summary>
    /// Represents a 3x3 Matrix whose elements are floating point numbers.
    /// The bottom row is always assumed to be [0 0 1].
    /// </summary>
    [Serializable]
    public struct Matrix3x3A
    {
        /// <summary>
        /// An affine 2D transform. The left 2x2 block is the linear part, and M13 and M23 are the
        /// translation.
        /// </summary>
        public float M11, M12, M13;
        public float M21, M22, M23;

        public Matrix3x3A(float m11, float m12, float m13,
                          float m21, float m22, float m23)
        {
            this.M11 = m11; this.M12 = m12; this.M13 = m13;
            this.M21 = m21; this.M22 = m22; this.M23 = m23;
        }

        /// <summary>
        /// The first column of the matrix.
        /// </summary>
        public Vec2 C1 => new Vec2(M11, M21);

        /// <summary>
        /// The second column of the matrix.
        /// </summary>
        public Vec2 C2 => new Vec2(M12, M22);

        /// <summary>
        /// The third column of the matrix.
        /// </summary>
        public Vec2 C3 => new Vec2(M13, M23);


        public static Matrix3x3A Identity
        {
            get
            {
                return new Matrix3x3A(1, 0, 0,
                                      0, 1, 0);
            }
        }


        /// <summary>
        /// Concatenates two transformations.
        /// </summary>
        public static Matrix3x3A operator *(Matrix3x3A a, Matrix3x3A b)
        {
            Matrix3x3A c;
            c.M11 = a.M11 * b.M11 + a.M12 * b.M21;
            c.M12 = a.M11 * b.M12 + a.M12 * b.M22;
            c.M21 = a.M21 * b.M11 + a.M22 * b.M21;
            c.M22 = a.M21 * b.M12 + a.M22 * b.M22;
            // The translation of b is sent through a and then a's own translation is added, so b
            // is applied to points before a.
            c.M13 = a.M11 * b.M13 + a.M12 * b.M23 + a.M13;
            c.M23 = a.M21 * b.M13 + a.M22 * b.M23 + a.M23;
            return c;
        }

        /// <summary>
        /// Concatenates two transformations.
        /// </summary>
        public static void Multiply(ref Matrix3x3A a, ref Matrix3x3A b,
                                    out Matrix3x3A ret)
        {
            ret.M11 = a.M11 * b.M11 + a.M12 * b.M21;
            ret.M12 = a.M11 * b.M12 + a.M12 * b.M22;
            ret.M21 = a.M21 * b.M11 + a.M22 * b.M21;
            ret.M22 = a.M21 * b.M12 + a.M22 * b.M22;
            ret.M13 = a.M11 * b.M13 + a.M12 * b.M23 + a.M13;
            ret.M23 = a.M21 * b.M13 + a.M22 * b.M23 + a.M23;
        }

        /// <summary>
        /// Concatenates two transformations. Stores the result in the left matrix.
        /// </summary>
        public static void Postmultiply(ref Matrix3x3A a, ref Matrix3x3A b)
        {
            // A temporary is used because a is being overwritten while it is still read, which
            // also keeps the operation correct when a and b refer to the same matrix.
            Matrix3x3A c;
            c.M11 = a.M11 * b.M11 + a.M12 * b.M21;
            c.M12 = a.M11 * b.M12 + a.M12 * b.M22;
            c.M21 = a.M21 * b.M11 + a.M22 * b.M21;
            c.M22 = a.M21 * b.M12 + a.M22 * b.M22;
            c.M13 = a.M11 * b.M13 + a.M12 * b.M23 + a.M13;
            c.M23 = a.M21 * b.M13 + a.M22 * b.M23 + a.M23;
            a = c;
        }

        /// <summary>
        /// Concatenates two transformations, with the right matrix applied on the left.
        /// Stores the result in the left matrix.
        /// </summary>
        public static void Premultiply(ref Matrix3x3A a, ref Matrix3x3A b)
        {
            Matrix3x3A c;
            // Computes b * a, so a's transform happens first and b's is applied after it.
            c.M11 = b.M11 * a.M11 + b.M12 * a.M21;
            c.M12 = b.M11 * a.M12 + b.M12 * a.M22;
            c.M21 = b.M21 * a.M11 + b.M22 * a.M21;
            c.M22 = b.M21 * a.M12 + b.M22 * a.M22;
            c.M13 = b.M11 * a.M13 + b.M12 * a.M23 + b.M13;
            c.M23 = b.M21 * a.M13 + b.M22 * a.M23 + b.M23;
            a = c;
        }


        /// <summary>
        /// Transforms a point by the matrix.
        /// </summary>
        public Vec2 MulPoint(Vec2 p)
        {
            Vec2 ret;
            ret.X = M11 * p.X + M12 * p.Y + M13;
            ret.Y = M21 * p.X + M22 * p.Y + M23;
            return ret;
        }

        /// <summary>
        /// Transforms a point by the matrix.
        /// </summary>
        public void MulPoint(ref Vec2 p)
        {
            Single x = M11 * p.X + M12 * p.Y + M13;
            Single y = M21 * p.X + M22 * p.Y + M23;
            p.X = x;
            p.Y = y;
        }


        /// <summary>
        /// Transforms a point by the matrix.
        /// </summary>
        public Vec2 MulPoint(float x, float y)
        {
            Vec2 ret;
            ret.X = M11 * x + M12 * y + M13;
            ret.Y = M21 * x + M22 * y + M23;
            return ret;
        }

        /// <summary>
        /// Transforms a point by the matrix.
        /// </summary>
        public PointF MulPoint(PointF p)
        {
            PointF ret;
            ret.X = M11 * p.X + M12 * p.Y + M13;
            ret.Y = M21 * p.X + M22 * p.Y + M23;
            return ret;
        }

        /// <summary>
        /// Transforms a point by the matrix.
        /// </summary>
        public void MulPoint(ref float x, ref float y)
        {
            float xx = M11 * x + M12 * y + M13;
            float yy = M21 * x + M22 * y + M23;
            x = xx;
            y = yy;
        }

        /// <summary>
        /// Transforms a point by the matrix.
        /// </summary>
        public static Vec2 MulPoint(ref Matrix3x3A m, Vec2 p)
        {
            Vec2 ret;
            ret.X = m.M11 * p.X + m.M12 * p.Y + m.M13;
            ret.Y = m.M21 * p.X + m.M22 * p.Y + m.M23;
            return ret;
        }


        /// <summary>
        /// Transforms a vector by the matrix.
        /// </summary>
        public Vec2 MulVec(Vec2 p)
        {
            Vec2 ret;
            // Vectors are directions and ignore the translation column.
            ret.X = M11 * p.X + M12 * p.Y;
            ret.Y = M21 * p.X + M22 * p.Y;
            return ret;
        }

        /// <summary>
        /// Transforms a vector by the matrix.
        /// </summary>
        public void MulVec(ref Vec2 p)
        {
            Vec2 ret;
            ret.X = M11 * p.X + M12 * p.Y;
            ret.Y = M21 * p.X + M22 * p.Y;
            p = ret;
        }

        /// <summary>
        /// Transforms a vector by the matrix.
        /// </summary>
        public static Vec2 MulVec(ref Matrix3x3A m, Vec2 p)
        {
            Vec2 ret;
            ret.X = m.M11 * p.X + m.M12 * p.Y;
            ret.Y = m.M21 * p.X + m.M22 * p.Y;
            return ret;
        }

        /// <summary>
        /// Inverts the matrix.
        /// </summary>
        /// <returns>Inverted matrix. Will be the unchanged matrix in case of singularity.</returns>
        public Matrix3x3A Inverse()
        {
            float d;
            Matrix3x3A dst;
            Invert(ref this, out dst, out d);
            return dst;
        }

        public static void Invert(ref Matrix3x3A src, out Matrix3x3A dst,
                                  out float determinant)
        {
            float det = src.M11 * src.M22 - src.M21 * src.M12;
            // Near-singular matrices leave dst as a copy of src and report a zero determinant, so
            // callers must check that value to detect failure.
            if (Math.Abs(det) < 1.0e-07)
            {
                determinant = 0;
                dst = src;
            }
            else
            {
                float inv = 1 / det;
                dst.M11 = inv * (src.M22);
                dst.M21 = inv * (-src.M21);
                dst.M12 = inv * (-src.M12);
                dst.M22 = inv * (src.M11);
                // The inverse translation is -inverse(linear) * translation, folded into a single
                // expression.
                dst.M13 = inv * (src.M12 * src.M23 - src.M13 * src.M22);
                dst.M23 = inv * (src.M21 * src.M13 - src.M23 * src.M11);
                determinant = det;
            }
        }

        public static void Invert(ref Matrix3x3A src, out Matrix3x3A dst)
        {
            float d;
            Invert(ref src, out dst, out d);
        }

        public static Matrix3x3A Invert(Matrix3x3A src)
        {
            float d;
            Matrix3x3A dst;
            Invert(ref src, out dst, out d);
            return dst;
        }


        public void ToSrt(out Vec2 scale, out Angle rotation, out Vec2 translation)
        {
            // Scales come from the column lengths, so they are never negative. A reflection
            // therefore shows up only in the rotation, or not at all.
            scale.X = C1.Length;
            scale.Y = C2.Length;

            // Atan2 keeps the sign. Item builds its matrix from the negated angle, so the angle is
            // read back negated too and an item's rotation comes back as it was set. When both
            // scales are degenerate the rotation falls back to zero.
            rotation =
                Math.Abs(scale.X) > 0.001f ?
                Angle.FromRadians((float) Math.Atan2(-M21, M11)) :
                (
                    Math.Abs(scale.Y) > 0.001f ?
                    Angle.FromRadians((float) Math.Atan2(M12, M22)) :
                    Angle.Zero
                );

            translation = C3;
        }


        /// <summary>
        /// Returns true if the two transformations are bitwise identical.
        /// </summary>
        public static bool operator ==(Matrix3x3A a, Matrix3x3A b)
        {
            // Exact float comparison. NaN fields are never equal, and 0 and -0 compare equal.
            return
                a.M11 == b.M11 && a.M12 == b.M12 && a.M13 == b.M13 &&
                a.M21 == b.M21 && a.M22 == b.M22 && a.M23 == b.M23;
        }

        /// <summary>
        /// Returns true if the two transformations are not bitwise identical.
        /// </summary>
        public static bool operator !=(Matrix3x3A a, Matrix3x3A b)
        {
            return
                a.M11 != b.M11 || a.M12 != b.M12 || a.M13 != b.M13 ||
                a.M21 != b.M21 || a.M22 != b.M22 || a.M23 != b.M23;
        }

        /// <summary>
        /// Returns true if the two transformations are bitwise identical.
        /// </summary>
        public bool Equals(Matrix3x3A other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            return (obj is Matrix3x3A) && this == ((Matrix3x3A) obj);
        }

        public override int GetHashCode()
        {
            // The hash sums the per-field hashes, so matrices that hold the same values in swapped
            // positions collide.
            return
                M11.GetHashCode() + M12.GetHashCode() + M13.GetHashCode() +
                M21.GetHashCode() + M22.GetHashCode() + M23.GetHashCode();
        }
    }
}
