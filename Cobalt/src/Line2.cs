/*
 * Represents a segment by a start point P and a direction V, with the end point E = P + V. Closest
 * points are located as a parameter t in [0, 1] along V. The pair version treats near-zero-length
 * segments as points, then solves the unclamped system and clamps the result.
 */
using System;

namespace Cobalt
{
    [Serializable]
    public struct Line2
    {
        public Vec2 P, V;

        public Vec2 E
        {
            get => P + V;
            // Setting the end point keeps P and recomputes V.
            set => V = value - P;
        }

        public float LengthSquared => V.LengthSquared;
        public float Length => V.Length;

        public Line2(Vec2 p, Vec2 v)
        {
            this.P = p;
            this.V = v;
        }

        public static Line2 FromStartAndEndPoints(Vec2 a, Vec2 b)
        {
            return new Line2(a, b - a);
        }

        public Vec2 Evaluate(float t)
        {
            return P + V * t;
        }

        public float GetClosestPoint(Vec2 p)
        {
            // Projects p onto V and clamps the result. With P=(0,0), V=(4,0) and p=(1,3), c=4 and
            // vv=16, so t=0.25; p=(-1,0) gives c=-4 and t=0. A zero-length V gives c=0, so 0 is
            // returned without dividing.
            float c = Vec2.Dot(p - P, V);
            if (c <= 0)
                return 0;
            else
            {
                float vv = V.LengthSquared;
                if (c >= vv)
                    return 1;
                else
                    return c / vv;
            }
        }

        public static float GetClosestPoint(Line2 l, Vec2 p)
        {
            float c = Vec2.Dot(p - l.P, l.V);
            if (c <= 0)
                return 0;
            else
            {
                float vv = l.V.LengthSquared;
                if (c >= vv)
                    return 1;
                else
                    return c / vv;
            }
        }

        public static void GetClosestPoints(Line2 a, Line2 b, out float ta, out float tb)
        {
            float aa = a.LengthSquared;
            float bb = b.LengthSquared;
            // Squared lengths at or below Eps are treated as points, which keeps the later
            // divisions by aa and bb away from zero.
            if (aa <= MathHelper.Eps)
            {
                // First line is empty
                ta = 0;
                if (bb <= MathHelper.Eps)
                {
                    // And second line is empty too
                    tb = 0;
                }
                else
                {
                    // But second line is not
                    tb = GetClosestPoint(b, bb, a.P);
                }
            }
            else
            {
                if (bb <= MathHelper.Eps)
                {
                    // First line is ok, second line is empty
                    tb = 0;
                    ta = GetClosestPoint(a, aa, b.P);
                }
                else
                {
                    Vec2 r = a.P - b.P;
                    float ab = Vec2.Dot(a.V, b.V);
                    float denom = aa * bb - ab * ab;
                    float ra = Vec2.Dot(r, a.V);
                    float rb = Vec2.Dot(r, b.V);
                    // A near-zero denominator means the segments are parallel, so ta is fixed at 0
                    // and tb is derived from it. For example, take a from (0,0) with V (2,0) and b
                    // from (1,1) with V (0,-2): aa=bb=4, ab=0, denom=16, ra=-2 and rb=2, so ta=0.5
                    // and tb=0.5, and both points meet at (1,0).
                    ta = Math.Abs(denom) > MathHelper.Eps ? MathHelper.Saturate((ab * rb - ra * bb) / denom) : 0f;
                    tb = (ab * ta + rb) / bb;
                    // If tb falls outside [0, 1] it is clamped to the nearer end, and ta is
                    // recomputed as the closest point on a to that end point of b.
                    if (tb < 0)
                    {
                        tb = 0;
                        ta = MathHelper.Saturate(-ra / aa);
                    }
                    else if (tb > 1)
                    {
                        tb = 1;
                        ta = MathHelper.Saturate((ab - ra) / aa);
                    }
                }
            }
        }

        private static float GetClosestPoint(Line2 l, float lsq, Vec2 p)
        {
            float c = Vec2.Dot(p - l.P, l.V);
            if (c <= 0)
                return 0;
            else if (c >= lsq)
                return 1;
            else
                return c / lsq;
        }


        public static bool operator ==(Line2 a, Line2 b) => a.P == b.P && a.V == b.V;
        public static bool operator !=(Line2 a, Line2 b) => a.P != b.P || a.V != b.V;
        public bool Equals(Line2 other) => P == other.P && V == other.V;
        public override bool Equals(object obj) => (obj is Line2) && Equals((Line2)obj);
        public override int GetHashCode() => P.GetHashCode() + V.GetHashCode();
        public override string ToString() => $"[{P} -> {E}]";
    }
}
