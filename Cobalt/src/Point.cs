/*
 * Integer and float 2D points. Floor and Ceiling turn a float point into integer corners by
 * rounding each axis down or up, so (1.5, -1.5) gives (1, -2) and (2, -1).
 */
using System;

namespace Cobalt
{
    public struct PointF
    {
        public float X, Y;

        public PointF(float x, float y)
        {
            this.X = x;
            this.Y = y;
        }
    }

    public struct Point
    {
        public int X, Y;

        public static Point Floor(PointF p) => new Point { X = (int)Math.Floor(p.X), Y = (int)Math.Floor(p.Y) };
        public static Point Ceiling(PointF p) => new Point { X = (int)Math.Ceiling(p.X), Y = (int)Math.Ceiling(p.Y) };
    }
}
