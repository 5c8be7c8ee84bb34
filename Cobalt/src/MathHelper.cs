using System;

namespace Cobalt
{
    public static class MathHelper
    {
        /// <summary>
        /// Value of small numbers treated as zero.
        /// </summary>
        public const float Eps = 1.0e-08f;


        /// <summary>
        /// Clamps a value between a minimum and maximum value.
        /// </summary>
        /// <param name="v">Value.</param>
        /// <param name="min">Minimum value.</param>
        /// <param name="max">Maximum value.</param>
        /// <returns>V, constrained to [min, max].</returns>
        public static float Clamp(float v, float min, float max)
        {
            return v < min ? min : (v > max ? max : v);
        }

        /// <summary>
        /// Clamps an int value between a minimum and maximum value.
        /// </summary>
        /// <param name="v">Value.</param>
        /// <param name="min">Minimum value.</param>
        /// <param name="max">Maximum value.</param>
        /// <returns>V, constrained to [min, max].</returns>
        public static int Clamp(int v, int min, int max)
        {
            return v < min ? min : (v > max ? max : v);
        }

        /// <summary>
        /// Constrains a value between 0 and 1.
        /// </summary>
        /// <param name="v">Value.</param>
        /// <returns>V, constrained to [0, 1].</returns>
        public static float Saturate(float v)
        {
            return v < 0 ? 0 : (v > 1f ? 1f : v);
        }

        /// <summary>
        /// Divides num by denom. If denom is zero, "zeroCase" is returned instead.
        /// </summary>
        /// <param name="num">Numerator.</param>
        /// <param name="denom">Denominator.</param>
        /// <param name="zeroCase">Result value in case of division by zero.</param>
        /// <returns>num / denom.</returns>
        public static float ZeroDiv(float num, float denom, float zeroCase)
        {
            // Denominators within Eps of zero count as zero, so tiny nonzero values also return
            // zeroCase.
            return Math.Abs(denom) <= Eps ? zeroCase : (num / denom);
        }

        public static long Gcd(long a, long b)
        {
            // Euclid's algorithm. A % keeps the sign of a, so negative inputs can give a negative
            // result.
            while (b != 0)
            {
                long t = b;
                b = a % t;
                a = t;
            }
            return a;
        }

        public static long Reduce(ref long a, ref long b)
        {
            // If both inputs are zero, gcd is zero and the division throws DivideByZeroException.
            long gcd = Gcd(a, b);
            a = a / gcd;
            b = b / gcd;
            return gcd;
        }

        public static float Sin(Angle a)
        {
            return (float)Math.Sin(a.AsRadians);
        }

        public static float Cos(Angle a)
        {
            return (float)Math.Cos(a.AsRadians);
        }

        public static void SinCos(Angle a, out float sin, out float cos)
        {
            float rads = a.AsRadians;
            // An exact zero angle gives exact results without calling into Math.
            if (rads == 0f)
            {
                sin = 0f;
                cos = 1f;
            }
            else
            {
                sin = (float)Math.Sin(rads);
                cos = (float)Math.Cos(rads);
            }
        }

        /// <summary>
        /// Wraps the angle into [-pi, pi] by repeated whole turns, which is what the Fast functions
        /// need. The loop count grows with how far out the input is.
        /// </summary>
        public static float FastFixAngle(float a)
        {
            if (a < -3.1415927f)
                do { a += 6.2831855f; } while (a < -3.1415927f);
            else if (a > 3.1415927f)
                do { a -= 6.2831855f; } while (a > 3.1415927f);
            return a;
        }

        public static float FastSin(float a)
        {
            // A parabolic approximation refined by a weighted blend. It is valid only for input in
            // [-pi, pi]. At a = pi/2: c = 2 - 1 = 1, giving 1.
            float c = 1.2732395f * a + -0.40528473f * a * Math.Abs(a);
            return c + 0.225f * (c * Math.Abs(c) - c);
        }

        public static float FastCos(float a)
        {
            // Uses cos(a) = sin(pi/2 - a). Subtracting a full turn brings the shifted value back
            // into range for any a in [-pi, pi].
            a = 1.5707964f - a;
            if (a > 3.1415927f)
                a -= 6.2831855f;
            float c = 1.2732395f * a + -0.40528473f * a * Math.Abs(a);
            return c + 0.225f * (c * Math.Abs(c) - c);
        }

        public static void FastSinCos(float a, out float s, out float c)
        {
            float c0 = 1.2732395f * a + -0.40528473f * a * Math.Abs(a);
            s = c0 + 0.225f * (c0 * Math.Abs(c0) - c0);
            a = 1.5707964f - a;
            if (a > 3.1415927f)
                a -= 6.2831855f;
            float c1 = 1.2732395f * a + -0.40528473f * a * Math.Abs(a);
            c = c1 + 0.225f * (c1 * Math.Abs(c1) - c1);
        }

        public static byte PackU8(float f)
        {
            if (f <= 0f)
                return 0;
            else if (f >= 1f)
                return 255;
            else
                return (byte)(f * 255f);
        }
    }
}
