/*
 * Models a 2D capsule as the set of points closer than Radius to a center segment. Point and
 * overlap queries find the closest points on the segments through Line2 and compare squared
 * distances against squared radii, which avoids square roots.
 */
using System;

namespace Cobalt
{
    public struct Capsule
    {
        public Line2 CenterLine;
        public float Radius;

        public Capsule(Line2 centerLine, float radius)
        {
            this.CenterLine = centerLine;
            this.Radius = radius;
        }

        public bool Contains(Vec2 p)
        {
            float alpha = CenterLine.GetClosestPoint(p);
            Vec2 center = CenterLine.Evaluate(alpha);
            // Strict less-than puts points exactly Radius away outside the capsule. For segment
            // (0,0)-(2,0) with radius 1, the point (1,0.5) has squared distance 0.25 and is
            // inside, while (1,1) gives 1 and is not.
            return Vec2.DistanceSquared(p, center) < Radius * Radius;
        }

        public bool Intersects(Capsule other)
        {
            float t1, t2;
            Line2.GetClosestPoints(CenterLine, other.CenterLine, out t1, out t2);
            Vec2 c1 = CenterLine.Evaluate(t1);
            Vec2 c2 = other.CenterLine.Evaluate(t2);
            // Two capsules overlap when their center segments come closer than the sum of the two
            // radii.
            float rSum = Radius + other.Radius;
            return Vec2.DistanceSquared(c1, c2) < rSum * rSum;
        }

        public static bool Intersects(ref Capsule a, ref Capsule b)
        {
            float t1, t2;
            Line2.GetClosestPoints(a.CenterLine, b.CenterLine, out t1, out t2);
            Vec2 c1 = a.CenterLine.Evaluate(t1);
            Vec2 c2 = b.CenterLine.Evaluate(t2);
            float rSum = a.Radius + b.Radius;
            return Vec2.DistanceSquared(c1, c2) < rSum * rSum;
        }

        public static bool Intersects(ref Capsule a, ref Line2 b)
        {
            float t1, t2;
            Line2.GetClosestPoints(a.CenterLine, b, out t1, out t2);
            Vec2 c1 = a.CenterLine.Evaluate(t1);
            Vec2 c2 = b.Evaluate(t2);
            // The line is treated as a capsule of radius zero, so only this capsule's radius is
            // used.
            float rSum = a.Radius;
            return Vec2.DistanceSquared(c1, c2) < rSum * rSum;
        }

        public bool Equals(Capsule other)
        {
            return CenterLine == other.CenterLine && Radius == other.Radius;
        }
        
        public override bool Equals(object obj)
        {
            return (obj is Capsule) && Equals((Capsule)obj);
        }
        
        public override int GetHashCode()
        {
            return CenterLine.GetHashCode() + Radius.GetHashCode();
        }
        
        public override string ToString()
        {
            return String.Format("({0}:{1})", CenterLine, Radius);
        }
    }
}
