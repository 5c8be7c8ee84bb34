using System;

namespace Cobalt
{
    public struct Rectangle
    {
        public int X, Y, Width, Height;

        public Rectangle(int x, int y, int width, int height)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }

        public Rectangle(int x, int y, Size size)
            : this(x, y, size.Width, size.Height)
        {
        }

        /// <summary>
        /// Width or height comes out negative when bottomRight lies left of or above topLeft;
        /// Normalize then turns it around.
        /// </summary>
        public static Rectangle FromTLBR(Point topLeft, Point bottomRight)
        {
            return new Rectangle(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
        }

        public void Normalize()
        {
            if (Width < 0)
            {
                X += Width;
                Width = -Width;
            }
            if (Height < 0)
            {
                Y += Height;
                Height = -Height;
            }
        }

        /// <summary>
        /// Intersects this rectangle with other. An empty intersection leaves a zero width or
        /// height, never a negative one.
        /// </summary>
        public void ClipTo(Rectangle other)
        {
            int right = Math.Min(X + Width, other.X + other.Width);
            int bottom = Math.Min(Y + Height, other.Y + other.Height);
            X = Math.Max(X, other.X);
            Y = Math.Max(Y, other.Y);
            Width = Math.Max(right - X, 0);
            Height = Math.Max(bottom - Y, 0);
        }

        public static implicit operator RectangleF(Rectangle r) => new RectangleF(r.X, r.Y, r.Width, r.Height);
    }

    public struct RectangleF
    {
        public float X, Y, Width, Height;

        public static readonly RectangleF Empty = new RectangleF();

        public RectangleF(float x, float y, float width, float height)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }

        public RectangleF(float x, float y, SizeF size)
            : this(x, y, size.Width, size.Height)
        {
        }

        public PointF TopLeft => new PointF(X, Y);
        public PointF BottomRight => new PointF(X + Width, Y + Height);

        /// <summary>
        /// Half-open, like the item hit tests: points on the right or bottom edge fall outside.
        /// </summary>
        public bool Contains(PointF p)
        {
            return p.X >= X && p.X < X + Width && p.Y >= Y && p.Y < Y + Height;
        }

        /// <summary>
        /// The smallest rectangle holding both.
        /// </summary>
        public static RectangleF Union(RectangleF a, RectangleF b)
        {
            float x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
            float right = Math.Max(a.X + a.Width, b.X + b.Width);
            float bottom = Math.Max(a.Y + a.Height, b.Y + b.Height);
            return new RectangleF(x, y, right - x, bottom - y);
        }
    }
}
