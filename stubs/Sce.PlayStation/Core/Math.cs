// Stand-in for the PlayStation Mobile SDK: the math types of Sce.PlayStation.Core.
namespace Sce.PlayStation.Core
{
    /// <summary>
    /// Fields and a constructor only; the SDK's vectors and Matrix4 also have arithmetic operators,
    /// which this stub leaves out.
    /// </summary>
    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y) { X = x; Y = y; }
    }

    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Vector4
    {
        public float X, Y, Z, W;

        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    /// <summary>
    /// Ortho follows the OpenGL convention, with the translation in M41, M42 and M43.
    /// </summary>
    public struct Matrix4
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static readonly Matrix4 Identity = new Matrix4 { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };

        public static Matrix4 Ortho(float left, float right, float bottom, float top, float near, float far)
        {
            return new Matrix4 {
                M11 = 2 / (right - left),
                M22 = 2 / (top - bottom),
                M33 = -2 / (far - near),
                M41 = -(right + left) / (right - left),
                M42 = -(top + bottom) / (top - bottom),
                M43 = -(far + near) / (far - near),
                M44 = 1
            };
        }
    }

    public struct Rgba
    {
        public byte R, G, B, A;

        public Rgba(int r, int g, int b, int a)
        {
            R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a;
        }

        /// <summary>
        /// Channels run 0..1 and map to 0..255.
        /// </summary>
        public Rgba(Vector4 v)
        {
            R = ToByte(v.X); G = ToByte(v.Y); B = ToByte(v.Z); A = ToByte(v.W);
        }

        private static byte ToByte(float f)
        {
            return f <= 0 ? (byte)0 : f >= 1 ? (byte)255 : (byte)(f * 255f);
        }
    }
}
