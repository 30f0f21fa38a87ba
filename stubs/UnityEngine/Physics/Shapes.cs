// Not part of the engine: the physics stand-in's shape math. Every collider and query shape is a
// box (centre, rotation, half extents) or a segment grown by a radius (a point, a sphere or a
// capsule). Gap(x, y) is a convex measure that is <= 0 exactly when the two solids touch, so an
// overlap is one call, and a cast searches the first distance along its direction where it reaches 0 (or,
// where it never does, comes within Touching of it).
using System;

namespace UnityEngine
{
    internal struct Shape
    {
        internal bool IsBox;
        internal Vector3 Center;
        internal Quaternion Rotation;
        internal Vector3 Extents;
        internal Vector3 A, B;
        internal float Radius;

        internal static Shape Box(Vector3 center, Quaternion rotation, Vector3 extents) => new Shape
        {
            IsBox = true,
            Center = center,
            Rotation = rotation,
            Extents = new Vector3(Math.Abs(extents.x), Math.Abs(extents.y), Math.Abs(extents.z)),
        };

        internal static Shape Segment(Vector3 a, Vector3 b, float radius) => new Shape { A = a, B = b, Radius = Math.Max(0f, radius) };

        internal Shape Moved(Vector3 offset)
        {
            Shape moved = this;
            moved.Center += offset;
            moved.A += offset;
            moved.B += offset;
            return moved;
        }

        /// <summary>A sphere around the whole shape, for the cheap first test.</summary>
        internal Vector3 BoundCenter => IsBox ? Center : (A + B) * 0.5f;

        internal float BoundRadius => IsBox ? Extents.magnitude : (B - A).magnitude * 0.5f + Radius;

        internal Bounds Aabb
        {
            get
            {
                if (!IsBox)
                {
                    Vector3 r = new Vector3(Radius, Radius, Radius);
                    var segment = new Bounds();
                    segment.SetMinMax(Vector3.Min(A, B) - r, Vector3.Max(A, B) + r);
                    return segment;
                }
                Vector3 x = Rotation * Vector3.right, y = Rotation * Vector3.up, z = Rotation * Vector3.forward;
                Vector3 half = new Vector3(
                    Math.Abs(x.x) * Extents.x + Math.Abs(y.x) * Extents.y + Math.Abs(z.x) * Extents.z,
                    Math.Abs(x.y) * Extents.x + Math.Abs(y.y) * Extents.y + Math.Abs(z.y) * Extents.z,
                    Math.Abs(x.z) * Extents.x + Math.Abs(y.z) * Extents.y + Math.Abs(z.z) * Extents.z);
                return new Bounds(Center, half * 2f);
            }
        }

        /// <summary>The point of the solid nearest to p: p itself when it is inside.</summary>
        internal Vector3 ClosestPoint(Vector3 p)
        {
            if (IsBox) return ShapeMath.ClosestOnBox(this, p);
            Vector3 core = ShapeMath.ClosestOnSegment(p, A, B);
            Vector3 away = p - core;
            float distance = away.magnitude;
            return distance <= Radius ? p : core + away / distance * Radius;
        }

        /// <summary>The outward normal of the surface at (or nearest to) a point on it.</summary>
        internal Vector3 SurfaceNormal(Vector3 p, Vector3 fallback)
        {
            if (!IsBox)
            {
                Vector3 out_ = p - ShapeMath.ClosestOnSegment(p, A, B);
                return out_.sqrMagnitude > 1e-12f ? out_.normalized : fallback;
            }
            Vector3 local = Quaternion.Inverse(Rotation) * (p - Center);
            int axis = 0;
            float best = float.NegativeInfinity;
            for (int i = 0; i < 3; i++)
            {
                float ratio = Extents[i] > 1e-6f ? Math.Abs(local[i]) / Extents[i] : Math.Abs(local[i]) * 1e6f;
                if (ratio > best) { best = ratio; axis = i; }
            }
            Vector3 normal = Vector3.zero;
            normal[axis] = local[axis] < 0f ? -1f : 1f;
            return Rotation * normal;
        }
    }

    internal static class ShapeMath
    {
        private const float GoldenStep = 0.381966f;

        internal static float Gap(in Shape x, in Shape y)
        {
            if (x.IsBox && y.IsBox) return BoxGap(x, y);
            if (x.IsBox) return SegmentBoxDistance(y, x, out _) - y.Radius;
            if (y.IsBox) return SegmentBoxDistance(x, y, out _) - x.Radius;
            ClosestBetweenSegments(x.A, x.B, y.A, y.B, out Vector3 onX, out Vector3 onY);
            return (onX - onY).magnitude - x.Radius - y.Radius;
        }

        internal static bool Overlaps(in Shape x, in Shape y)
        {
            float reach = x.BoundRadius + y.BoundRadius;
            if ((x.BoundCenter - y.BoundCenter).sqrMagnitude > reach * reach) return false;
            return Gap(x, y) <= 0f;
        }

        internal static Vector3 ClosestOnBox(in Shape box, Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(box.Rotation) * (p - box.Center);
            Vector3 e = box.Extents;
            Vector3 clamped = new Vector3(Mathf.Clamp(local.x, -e.x, e.x), Mathf.Clamp(local.y, -e.y, e.y), Mathf.Clamp(local.z, -e.z, e.z));
            return box.Center + box.Rotation * clamped;
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float length = Vector3.Dot(ab, ab);
            if (length < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / length);
        }

        /// <summary>Closest points of two segments: the segment distance is convex, so it is minimised along the first.</summary>
        internal static void ClosestBetweenSegments(Vector3 a0, Vector3 a1, Vector3 b0, Vector3 b1, out Vector3 onA, out Vector3 onB)
        {
            float u = Minimize(t => (Lerp(a0, a1, t) - ClosestOnSegment(Lerp(a0, a1, t), b0, b1)).sqrMagnitude, 0f, 1f, out _);
            onA = Lerp(a0, a1, u);
            onB = ClosestOnSegment(onA, b0, b1);
        }

        /// <summary>Distance from a segment's core to a box; onSegment is the segment point nearest the box.</summary>
        internal static float SegmentBoxDistance(in Shape segment, in Shape box, out Vector3 onSegment)
        {
            Shape b = box;
            Vector3 a0 = segment.A, a1 = segment.B;
            float u = (a1 - a0).sqrMagnitude < 1e-12f
                ? 0f
                : Minimize(t => (Lerp(a0, a1, t) - ClosestOnBox(b, Lerp(a0, a1, t))).sqrMagnitude, 0f, 1f, out _);
            onSegment = Lerp(a0, a1, u);
            return (onSegment - ClosestOnBox(box, onSegment)).magnitude;
        }

        /// <summary>The largest separation of the two boxes along the 15 separating axes; <= 0 when they overlap.</summary>
        private static float BoxGap(Shape x, Shape y)
        {
            Vector3[] ax = { x.Rotation * Vector3.right, x.Rotation * Vector3.up, x.Rotation * Vector3.forward };
            Vector3[] ay = { y.Rotation * Vector3.right, y.Rotation * Vector3.up, y.Rotation * Vector3.forward };
            Vector3 offset = y.Center - x.Center;
            float gap = float.NegativeInfinity;
            void Test(Vector3 axis)
            {
                float length = axis.magnitude;
                if (length < 1e-6f) return;
                axis /= length;
                float reach = 0f;
                for (int i = 0; i < 3; i++)
                    reach += x.Extents[i] * Math.Abs(Vector3.Dot(ax[i], axis)) + y.Extents[i] * Math.Abs(Vector3.Dot(ay[i], axis));
                gap = Math.Max(gap, Math.Abs(Vector3.Dot(offset, axis)) - reach);
            }
            for (int i = 0; i < 3; i++)
            {
                Test(ax[i]);
                Test(ay[i]);
                for (int j = 0; j < 3; j++) Test(Vector3.Cross(ax[i], ay[j]));
            }
            return gap;
        }

        /// <summary>How near a cast may pass a solid and still touch it: a point inside a box keeps a gap of about
        /// 1e-6 from the rounding in ClosestOnBox.</summary>
        private const float Touching = 1e-5f;

        /// <summary>
        /// Moves shape along direction (a unit vector) up to maxDistance and finds the first distance at
        /// which it touches target. initial is set, with distance 0, when they touch before moving.
        /// </summary>
        internal static bool Cast(in Shape shape, Vector3 direction, float maxDistance, in Shape target, out float distance, out bool initial)
        {
            distance = 0f;
            initial = false;
            Vector3 relative = target.BoundCenter - shape.BoundCenter;
            float reach = shape.BoundRadius + target.BoundRadius;
            float along = Vector3.Dot(direction, relative);
            float discriminant = along * along - (relative.sqrMagnitude - reach * reach);
            if (discriminant < 0f) return false;
            float root = (float)Math.Sqrt(discriminant);
            float low = Math.Max(0f, along - root), high = Math.Min(maxDistance, along + root);
            if (low > high) return false;
            Shape s = shape, t = target;
            float GapAt(float d) => Gap(s.Moved(direction * d), t);
            if (low <= 0f && GapAt(0f) <= 0f)
            {
                initial = true;
                return true;
            }
            if (GapAt(low) <= 0f)
            {
                distance = low;
                return true;
            }
            float nearest = Minimize(GapAt, low, high, out float smallest);
            if (smallest > Touching) return false;
            // A path that only comes within Touching (a ray inside a box) touches where it first comes that near.
            float touch = smallest > 0f ? Touching : 0f;
            // The gap is convex, so it falls from positive at low to <= touch at nearest exactly once.
            float outside = low, inside = nearest;
            for (int i = 0; i < 40; i++)
            {
                float middle = (outside + inside) * 0.5f;
                if (GapAt(middle) <= touch) inside = middle;
                else outside = middle;
            }
            distance = inside;
            return true;
        }

        /// <summary>Contact point and outward normal of target where shape (already moved to the contact) touches it.</summary>
        internal static void Contact(in Shape shape, in Shape target, Vector3 fallbackNormal, out Vector3 point, out Vector3 normal)
        {
            Vector3 core;
            if (target.IsBox)
            {
                if (shape.IsBox) core = ClosestOnBox(shape, target.Center);
                else SegmentBoxDistance(shape, target, out core);
                point = ClosestOnBox(target, core);
                Vector3 toward = core - point;
                normal = toward.sqrMagnitude > 1e-8f ? toward.normalized : target.SurfaceNormal(point, fallbackNormal);
                return;
            }
            Vector3 onTarget;
            if (shape.IsBox)
            {
                Shape segment = target;
                SegmentBoxDistance(segment, shape, out onTarget);
                core = ClosestOnBox(shape, onTarget);
            }
            else
            {
                ClosestBetweenSegments(target.A, target.B, shape.A, shape.B, out onTarget, out core);
            }
            Vector3 outward = core - onTarget;
            normal = outward.sqrMagnitude > 1e-12f ? outward.normalized : fallbackNormal;
            point = onTarget + normal * target.Radius;
        }

        private static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * t;

        /// <summary>Golden-section search for the minimum of a convex function on [low, high].</summary>
        internal static float Minimize(Func<float, float> f, float low, float high, out float smallest)
        {
            float x1 = low + GoldenStep * (high - low), x2 = high - GoldenStep * (high - low);
            float f1 = f(x1), f2 = f(x2);
            for (int i = 0; i < 48 && high - low > 1e-7f; i++)
            {
                if (f1 <= f2)
                {
                    high = x2; x2 = x1; f2 = f1;
                    x1 = low + GoldenStep * (high - low); f1 = f(x1);
                }
                else
                {
                    low = x1; x1 = x2; f1 = f2;
                    x2 = high - GoldenStep * (high - low); f2 = f(x2);
                }
            }
            float best = (low + high) * 0.5f;
            smallest = f(best);
            if (f1 < smallest) { smallest = f1; best = x1; }
            if (f2 < smallest) { smallest = f2; best = x2; }
            return best;
        }
    }
}
