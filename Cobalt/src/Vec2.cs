/*
 * A serializable 2D float vector with component-wise arithmetic, dot product, lengths and exact
 * equality; every operator returns a new value and leaves its operands unchanged.
 */
using System;

namespace Cobalt
{
    [Serializable]
    public struct Vec2
    {
        public float X, Y;

        public static readonly Vec2 Zero = new Vec2(0, 0);

        public Vec2(float xy)
        {
            this.X = xy;
            this.Y = xy;
        }

        public Vec2(float x, float y)
        {
            this.X = x;
            this.Y = y;
        }

        /// <summary>
        /// (3, 4) gives LengthSquared 25 and Length 5. Comparing squared values skips the square
        /// root.
        /// </summary>
        public float LengthSquared => X * X + Y * Y;
        public float Length => (float)Math.Sqrt(LengthSquared);

        public static float Dot(Vec2 a, Vec2 b) => a.X * b.X + a.Y * b.Y;
        public static float DistanceSquared(Vec2 a, Vec2 b) => (a - b).LengthSquared;

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
        public static Vec2 operator -(Vec2 a) => new Vec2(-a.X, -a.Y);
        public static Vec2 operator *(Vec2 a, float s) => new Vec2(a.X * s, a.Y * s);
        /// <summary>
        /// Dividing by zero follows float rules and yields infinity or NaN instead of throwing.
        /// </summary>
        public static Vec2 operator /(Vec2 a, float s) => new Vec2(a.X / s, a.Y / s);

        // Exact comparison: callers test against Zero.
        public static bool operator ==(Vec2 a, Vec2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

        /// <summary>
        /// Equals goes through ==, so a vector with a NaN component is not equal even to itself.
        /// </summary>
        public override bool Equals(object obj) => obj is Vec2 && this == (Vec2)obj;
        public override int GetHashCode() => X.GetHashCode() * 31 + Y.GetHashCode();
        public override string ToString() => $"({X}, {Y})";
    }
}
