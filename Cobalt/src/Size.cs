/*
 * Integer and float width-height pairs. Size compares by value and widens implicitly to SizeF,
 * turning each int into the same float.
 */
namespace Cobalt
{
    public struct Size
    {
        public int Width, Height;

        public Size(int width, int height)
        {
            this.Width = width;
            this.Height = height;
        }

        public static bool operator ==(Size a, Size b) => a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(Size a, Size b) => !(a == b);

        public override bool Equals(object obj) => obj is Size && this == (Size)obj;
        /// <summary>
        /// Unchecked arithmetic wraps for very large widths, which alters only the hash and not
        /// equality; (2, 3) gives 2 * 31 + 3 = 65.
        /// </summary>
        public override int GetHashCode() => Width * 31 + Height;

        public static implicit operator SizeF(Size s) => new SizeF(s.Width, s.Height);
    }

    public struct SizeF
    {
        public float Width, Height;

        public SizeF(float width, float height)
        {
            this.Width = width;
            this.Height = height;
        }
    }
}
