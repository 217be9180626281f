// Stand-in for the Unity engine: the geometry under the physics queries (collider shapes, boxes, rays, sweeps, overlaps).
using System;
using System.Collections.Generic;

namespace UnityEngine {
    /// <summary>A collider's shape placed in the world: a box (centre and three half-axis vectors), a sphere, or a
    /// capsule (the segment p1-p2 swept by the radius).</summary>
    internal struct PhysicsShape {
        internal enum Kind { Box, Sphere, Capsule }

        internal Kind kind;
        internal Vector3 center;
        internal Vector3 halfX, halfY, halfZ;
        internal Vector3 p1, p2;
        internal float radius;

        /// <summary>The shape's axis-aligned box in a frame (origin, rotation), in that frame's coordinates.</summary>
        internal Aabb BoundsIn(Vector3 origin, Quaternion rotation) {
            Quaternion inv = Quaternion.Inverse(rotation);
            if (kind == Kind.Box) {
                Vector3 c = inv * (center - origin);
                Vector3 a = inv * halfX, b = inv * halfY, d = inv * halfZ;
                Vector3 e = new Vector3(
                    Math.Abs(a.x) + Math.Abs(b.x) + Math.Abs(d.x),
                    Math.Abs(a.y) + Math.Abs(b.y) + Math.Abs(d.y),
                    Math.Abs(a.z) + Math.Abs(b.z) + Math.Abs(d.z));
                return new Aabb(c - e, c + e);
            }
            Vector3 r = new Vector3(radius, radius, radius);
            if (kind == Kind.Sphere) {
                Vector3 c = inv * (center - origin);
                return new Aabb(c - r, c + r);
            }
            Vector3 q1 = inv * (p1 - origin), q2 = inv * (p2 - origin);
            return new Aabb(PhysicsGeometry.Min(q1, q2) - r, PhysicsGeometry.Max(q1, q2) + r);
        }

        internal Aabb WorldBounds() { return BoundsIn(Vector3.zero, Quaternion.identity); }
    }

    /// <summary>An axis-aligned box by its corners.</summary>
    internal struct Aabb {
        internal Vector3 min, max;

        internal Aabb(Vector3 min, Vector3 max) {
            this.min = min;
            this.max = max;
        }

        internal Vector3 Center => (min + max) * 0.5f;
        internal Vector3 Extents => (max - min) * 0.5f;

        internal Aabb Grown(Vector3 by) { return new Aabb(min - by, max + by); }

        internal Aabb Union(Aabb o) { return new Aabb(PhysicsGeometry.Min(min, o.min), PhysicsGeometry.Max(max, o.max)); }

        internal Vector3 Clamp(Vector3 p) {
            return new Vector3(
                Math.Clamp(p.x, min.x, max.x), Math.Clamp(p.y, min.y, max.y), Math.Clamp(p.z, min.z, max.z));
        }

        internal float SqrDistance(Vector3 p) { return (Clamp(p) - p).sqrMagnitude; }

        internal Bounds ToBounds() { return new Bounds(Center, max - min); }
    }

    internal static class PhysicsGeometry {
        internal static float Get(Vector3 v, int i) { return i == 0 ? v.x : (i == 1 ? v.y : v.z); }

        internal static Vector3 Axis(int i) { return i == 0 ? Vector3.right : (i == 1 ? Vector3.up : Vector3.forward); }

        internal static Vector3 Min(Vector3 a, Vector3 b) {
            return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        }

        internal static Vector3 Max(Vector3 a, Vector3 b) {
            return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        }

        internal static bool IsFinite(Vector3 v) { return float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z); }

        /// <summary>Slab test of the ray o + d t (d a unit vector), 0 &lt;= t &lt;= maxDistance, against a box. A ray
        /// that starts inside the box does not hit it; one that starts on a face and goes in hits at 0. The normal is
        /// the face the ray enters. slack widens the box test, for sweeps sampled on their edges.</summary>
        internal static bool RayBox(Vector3 o, Vector3 d, Aabb box, float maxDistance, out float distance, out Vector3 normal,
            float slack = 0f) {
            distance = 0f;
            normal = Vector3.zero;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int axis = -1;
            float side = 0f;
            for (int i = 0; i < 3; i++) {
                float oi = Get(o, i), di = Get(d, i), lo = Get(box.min, i), hi = Get(box.max, i);
                if (Math.Abs(di) < 1e-12f) {
                    if (oi < lo - slack || oi > hi + slack) { return false; }
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di, s = -1f;
                if (t1 > t2) {
                    float tmp = t1; t1 = t2; t2 = tmp;
                    s = 1f;
                }
                if (t1 > tNear) { tNear = t1; axis = i; side = s; }
                if (t2 < tFar) { tFar = t2; }
            }
            if (axis < 0 || tFar < tNear - slack || tNear < 0f || tNear > maxDistance) { return false; }
            distance = tNear;
            normal = Axis(axis) * side;
            return true;
        }

        /// <summary>True when the segment p1-p2 passes through the open inside of the box.</summary>
        internal static bool SegmentEntersBox(Vector3 p1, Vector3 p2, Aabb box) {
            Vector3 e = p2 - p1;
            float tNear = 0f, tFar = 1f;
            for (int i = 0; i < 3; i++) {
                float oi = Get(p1, i), ei = Get(e, i), lo = Get(box.min, i), hi = Get(box.max, i);
                if (Math.Abs(ei) < 1e-12f) {
                    if (oi <= lo || oi >= hi) { return false; }
                    continue;
                }
                float t1 = (lo - oi) / ei, t2 = (hi - oi) / ei;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                tNear = Math.Max(tNear, t1);
                tFar = Math.Min(tFar, t2);
                if (tFar <= tNear) { return false; }
            }
            return true;
        }

        /// <summary>Sweep of the capsule (segment p1-p2, radius) along d against the box grown by the radius: the first
        /// contact over every sphere of the segment. The distance along d is convex and piecewise linear in the segment
        /// parameter, so its least value lies at an end or where two slab planes cross; those are the places tried.
        /// center is the segment point's sphere centre at contact. A capsule that starts inside the grown box does not hit.</summary>
        internal static bool CapsuleCastBox(Vector3 p1, Vector3 p2, float radius, Vector3 d, Aabb box, float maxDistance,
            out float distance, out Vector3 normal, out Vector3 center) {
            distance = 0f;
            normal = Vector3.zero;
            center = Vector3.zero;
            Vector3 r = new Vector3(radius, radius, radius);
            Aabb grown = box.Grown(r);
            if (SegmentEntersBox(p1, p2, grown)) { return false; }
            Vector3 e = p2 - p1;

            // The slab planes' entry times t = a + b u along d, and the u where a segment point crosses a side that d
            // runs along.
            var lines = new List<(float a, float b)>();
            var us = new List<float> { 0f, 1f };
            for (int i = 0; i < 3; i++) {
                float di = Get(d, i), oi = Get(p1, i), ei = Get(e, i), lo = Get(grown.min, i), hi = Get(grown.max, i);
                if (Math.Abs(di) < 1e-12f) {
                    if (Math.Abs(ei) > 1e-12f) {
                        us.Add((lo - oi) / ei);
                        us.Add((hi - oi) / ei);
                    }
                    continue;
                }
                lines.Add(((lo - oi) / di, -ei / di));
                lines.Add(((hi - oi) / di, -ei / di));
            }
            for (int i = 0; i < lines.Count; i++) {
                for (int j = i + 1; j < lines.Count; j++) {
                    float db = lines[i].b - lines[j].b;
                    if (Math.Abs(db) > 1e-12f) { us.Add((lines[j].a - lines[i].a) / db); }
                }
            }

            bool found = false;
            const float slack = 1e-5f;
            foreach (float u in us) {
                if (!(u >= -slack && u <= 1f + slack)) { continue; }
                Vector3 o = p1 + e * Math.Clamp(u, 0f, 1f);
                float t;
                Vector3 n;
                if (RayBox(o, d, grown, maxDistance, out t, out n, slack) && (!found || t < distance)) {
                    found = true;
                    distance = t;
                    normal = n;
                    center = o + d * t;
                }
            }
            return found;
        }

        /// <summary>Least squared distance from the segment p1-p2 to the box (the distance is convex along the segment).</summary>
        internal static float SegmentBoxSqrDistance(Vector3 p1, Vector3 p2, Aabb box) {
            if (SegmentEntersBox(p1, p2, box)) { return 0f; }
            float lo = 0f, hi = 1f;
            for (int k = 0; k < 60; k++) {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (box.SqrDistance(Vector3.Lerp(p1, p2, m1)) <= box.SqrDistance(Vector3.Lerp(p1, p2, m2))) { hi = m2; } else { lo = m1; }
            }
            float best = box.SqrDistance(Vector3.Lerp(p1, p2, (lo + hi) * 0.5f));
            return Math.Min(best, Math.Min(box.SqrDistance(p1), box.SqrDistance(p2)));
        }

        /// <summary>Separating-axis test of an oriented box (centre, half-axis vectors) against an axis-aligned box;
        /// touching counts as overlapping.</summary>
        internal static bool OrientedBoxOverlapsBox(Vector3 center, Vector3 hx, Vector3 hy, Vector3 hz, Aabb box) {
            Vector3 t = center - box.Center;
            Vector3 ext = box.Extents;
            Vector3[] axes = new Vector3[15];
            int n = 0;
            Vector3[] own = { hx, hy, hz };
            for (int i = 0; i < 3; i++) { axes[n++] = Axis(i); }
            for (int i = 0; i < 3; i++) { axes[n++] = own[i]; }
            for (int i = 0; i < 3; i++) {
                for (int j = 0; j < 3; j++) { axes[n++] = Vector3.Cross(Axis(i), own[j]); }
            }
            foreach (Vector3 l in axes) {
                if (l.sqrMagnitude < 1e-12f) { continue; }
                float rA = Math.Abs(Vector3.Dot(hx, l)) + Math.Abs(Vector3.Dot(hy, l)) + Math.Abs(Vector3.Dot(hz, l));
                float rB = ext.x * Math.Abs(l.x) + ext.y * Math.Abs(l.y) + ext.z * Math.Abs(l.z);
                if (Math.Abs(Vector3.Dot(t, l)) > rA + rB) { return false; }
            }
            return true;
        }
    }
}
