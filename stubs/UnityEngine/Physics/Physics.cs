// Stand-in for the Unity engine: Physics (settings, queries against the colliders' world boxes, and the plain step).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public static class Physics {
        internal const int AllLayers = -1;
        /// <summary>Every layer but "Ignore Raycast" (layer 2): the default mask of casts and checks.</summary>
        const int DefaultRaycastLayers = ~(1 << 2);

        static readonly Vector3 DefaultGravity = new Vector3(0f, -9.81f, 0f);
        static Vector3 gravityValue = DefaultGravity;
        static bool queriesHitTriggers = true;
        static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();

        delegate bool BoxCast(Aabb box, out float distance, out Vector3 normal, out Vector3 point);

        public static Vector3 gravity {
            get { return gravityValue; }
            set { gravityValue = value; }
        }

        public static int defaultSolverIterations { get; set; } = 6;

        public static int defaultSolverVelocityIterations { get; set; } = 1;

        public static bool autoSyncTransforms { get; set; }

        /// <summary>Nothing to do: bodies and queries read the Transforms directly.</summary>
        public static void SyncTransforms() { }

        /// <summary>Remembers that the two colliders do not collide (Rigidbody.SweepTestAll skips such pairs).</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) {
            if (ReferenceEquals(collider1, null) || ReferenceEquals(collider2, null)) { return; }
            if (ignore) {
                ignoredPairs.Add((collider1, collider2));
                ignoredPairs.Add((collider2, collider1));
            } else {
                ignoredPairs.Remove((collider1, collider2));
                ignoredPairs.Remove((collider2, collider1));
            }
        }

        internal static bool IsIgnored(Collider a, Collider b) { return ignoredPairs.Contains((a, b)); }

        // ---- Casts: the nearest hit of a ray, sphere or capsule against the world boxes. A shape that starts inside
        // a box does not hit that box.

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            return Nearest(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        /// <summary>Every collider the ray meets (one hit each), nearest first, as many as results holds; returns the count.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            var hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) { results[i] = hits[i]; }
            return n;
        }

        /// <summary>A ray from start to end; the hit distance is measured from start.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            Vector3 d = end - start;
            float length = d.magnitude;
            if (!(length > 0f)) {
                hitInfo = default(RaycastHit);
                return false;
            }
            return Raycast(start, d / length, out hitInfo, length, layerMask, queryTriggerInteraction);
        }

        /// <summary>A sphere swept along direction: a ray against each box grown by the radius. The hit point is on the
        /// box, the normal that of the face met.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            hitInfo = default(RaycastHit);
            Vector3 d;
            if (!UnitDirection(origin, direction, out d)) { return false; }
            Vector3 r = new Vector3(radius, radius, radius);
            return Nearest(CastAll((Aabb box, out float t, out Vector3 n, out Vector3 p) => {
                bool hit = PhysicsGeometry.RayBox(origin, d, box.Grown(r), maxDistance, out t, out n);
                p = box.Clamp(origin + d * t);
                return hit;
            }, layerMask, queryTriggerInteraction), out hitInfo);
        }

        /// <summary>A capsule (the spheres of radius on the segment point1-point2) swept along direction.</summary>
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            hitInfo = default(RaycastHit);
            Vector3 d;
            if (!UnitDirection(point1, direction, out d) || !PhysicsGeometry.IsFinite(point2)) { return false; }
            return Nearest(CastAll((Aabb box, out float t, out Vector3 n, out Vector3 p) => {
                Vector3 c;
                bool hit = PhysicsGeometry.CapsuleCastBox(point1, point2, radius, d, box, maxDistance, out t, out n, out c);
                p = box.Clamp(c);
                return hit;
            }, layerMask, queryTriggerInteraction), out hitInfo);
        }

        // ---- Checks and overlaps: shapes that touch or overlap the world boxes.

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            return SphereOverlaps(position, radius, layerMask, queryTriggerInteraction).Any();
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            return CapsuleOverlaps(start, end, radius, layerMask, queryTriggerInteraction).Any();
        }

        /// <summary>An oriented box (half extents, rotated by orientation) against the world boxes.</summary>
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            if (!PhysicsGeometry.IsFinite(center)) { return false; }
            Vector3 hx = orientation * new Vector3(Math.Abs(halfExtents.x), 0f, 0f);
            Vector3 hy = orientation * new Vector3(0f, Math.Abs(halfExtents.y), 0f);
            Vector3 hz = orientation * new Vector3(0f, 0f, Math.Abs(halfExtents.z));
            return QueryColliders(layermask, queryTriggerInteraction)
                .Any(c => PhysicsGeometry.OrientedBoxOverlapsBox(center, hx, hy, hz, c.WorldBox));
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            return SphereOverlaps(position, radius, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            return Fill(SphereOverlaps(position, radius, layerMask, queryTriggerInteraction), results);
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            return CapsuleOverlaps(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            return Fill(CapsuleOverlaps(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        }

        /// <summary>The world boxes of the two colliders, each placed at the given pose: when they overlap, the shortest
        /// move of colliderA that separates them (direction, a unit axis, and distance); false otherwise.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance) {
            direction = Vector3.zero;
            distance = 0f;
            if (ReferenceEquals(colliderA, null) || ReferenceEquals(colliderB, null)) { return false; }
            Aabb a = colliderA.ShapeAt(positionA, rotationA).WorldBounds();
            Aabb b = colliderB.ShapeAt(positionB, rotationB).WorldBounds();
            float best = float.PositiveInfinity;
            for (int i = 0; i < 3; i++) {
                float up = PhysicsGeometry.Get(b.max, i) - PhysicsGeometry.Get(a.min, i);
                float down = PhysicsGeometry.Get(a.max, i) - PhysicsGeometry.Get(b.min, i);
                if (!(up > 0f) || !(down > 0f)) {
                    direction = Vector3.zero;
                    return false;
                }
                if (up < best) { best = up; direction = PhysicsGeometry.Axis(i); }
                if (down < best) { best = down; direction = -PhysicsGeometry.Axis(i); }
            }
            distance = best;
            return true;
        }

        // ---- The scene's colliders.

        /// <summary>The enabled colliders of active GameObjects on the layers of the mask; triggers unless the query
        /// ignores them.</summary>
        internal static IEnumerable<Collider> QueryColliders(int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var c in Object.FindObjectsOfType<Collider>()) {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) { continue; }
                if (c.isTrigger && !triggers) { continue; }
                yield return c;
            }
        }

        static bool UnitDirection(Vector3 origin, Vector3 direction, out Vector3 unit) {
            unit = Vector3.zero;
            if (!PhysicsGeometry.IsFinite(origin) || !PhysicsGeometry.IsFinite(direction)) { return false; }
            float length = direction.magnitude;
            if (!(length > 1e-10f)) { return false; }
            unit = direction / length;
            return true;
        }

        static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) {
            Vector3 d;
            if (!UnitDirection(origin, direction, out d)) { return new List<RaycastHit>(); }
            return CastAll((Aabb box, out float t, out Vector3 n, out Vector3 p) => {
                bool hit = PhysicsGeometry.RayBox(origin, d, box, maxDistance, out t, out n);
                p = origin + d * t;
                return hit;
            }, layerMask, queryTriggerInteraction);
        }

        /// <summary>One hit per collider met, nearest first.</summary>
        static List<RaycastHit> CastAll(BoxCast cast, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            var hits = new List<RaycastHit>();
            foreach (var c in QueryColliders(layerMask, queryTriggerInteraction)) {
                float t;
                Vector3 n, p;
                if (cast(c.WorldBox, out t, out n, out p)) { hits.Add(new RaycastHit(c, p, n, t)); }
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo) {
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        static IEnumerable<Collider> SphereOverlaps(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) {
            if (!PhysicsGeometry.IsFinite(position)) { return Enumerable.Empty<Collider>(); }
            return QueryColliders(layerMask, q).Where(c => c.WorldBox.SqrDistance(position) <= radius * radius);
        }

        static IEnumerable<Collider> CapsuleOverlaps(Vector3 point0, Vector3 point1, float radius, int layerMask,
            QueryTriggerInteraction q) {
            if (!PhysicsGeometry.IsFinite(point0) || !PhysicsGeometry.IsFinite(point1)) { return Enumerable.Empty<Collider>(); }
            return QueryColliders(layerMask, q).Where(c => PhysicsGeometry.SegmentBoxSqrDistance(point0, point1, c.WorldBox) <= radius * radius);
        }

        static int Fill(IEnumerable<Collider> found, Collider[] results) {
            int n = 0;
            foreach (var c in found) {
                if (n >= results.Length) { break; }
                results[n++] = c;
            }
            return n;
        }

        // ---- The loop's hooks.

        /// <summary>One physics step (the loop calls it once per fixed step): every non-kinematic Rigidbody of an active
        /// GameObject takes its forces, torques and gravity into its velocities, and its velocities into its Transform.
        /// There is no collision response and joints are not solved, but for the weld of a body jointed to a kinematic
        /// body (Joint): that body follows it, with the velocities of that move.</summary>
        internal static void StepSimulation(float dt) {
            var moves = new List<(Rigidbody body, int depth, Vector3 position, Quaternion rotation, bool moved)>();
            foreach (var rb in Object.FindObjectsOfType<Rigidbody>()) {
                if (rb.isKinematic) {
                    rb.ClearForces();
                    continue;
                }
                Vector3 p;
                Quaternion r;
                if (Welded(rb, dt, out p, out r)) {
                    moves.Add((rb, Depth(rb.transform), p, r, true));
                    continue;
                }
                bool moved = rb.Integrate(dt, out p, out r);
                moves.Add((rb, Depth(rb.transform), p, r, moved));
            }
            // Parents first; a body under a Transform that was just moved is put back where the physics has it.
            var written = new HashSet<Transform>();
            foreach (var m in moves.OrderBy(m => m.depth)) {
                Transform t = m.body.transform;
                if (!m.moved && !HasAncestorIn(t, written)) { continue; }
                t.rotation = m.rotation;
                t.position = m.position;
                written.Add(t);
            }
        }

        /// <summary>Back to the defaults (PlayerLoop.Clear): gravity, solver iterations, ignored pairs, sync and trigger settings.</summary>
        internal static void ResetState() {
            gravityValue = DefaultGravity;
            defaultSolverIterations = 6;
            defaultSolverVelocityIterations = 1;
            autoSyncTransforms = false;
            queriesHitTriggers = true;
            ignoredPairs.Clear();
        }

        /// <summary>A body welded by one of its joints to a kinematic body: its new pose, and the velocities that move
        /// it there in dt (its forces are dropped).</summary>
        static bool Welded(Rigidbody rb, float dt, out Vector3 position, out Quaternion rotation) {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            foreach (var joint in rb.GetComponents<Joint>()) {
                if (!joint.WeldedPose(rb, out position, out rotation)) { continue; }
                rb.ClearForces();
                float angle;
                Vector3 axis;
                (rotation * Quaternion.Inverse(rb.transform.rotation)).ToAngleAxis(out angle, out axis);
                if (angle > 180f) { angle -= 360f; }
                rb.velocity = (position - rb.transform.position) / dt;
                rb.angularVelocity = angle == 0f ? Vector3.zero : axis * (angle * Mathf.Deg2Rad / dt);
                return true;
            }
            return false;
        }

        static int Depth(Transform t) {
            int d = 0;
            for (var p = t.parent; p != null; p = p.parent) { d++; }
            return d;
        }

        static bool HasAncestorIn(Transform t, HashSet<Transform> set) {
            for (var p = t.parent; p != null; p = p.parent) {
                if (set.Contains(p)) { return true; }
            }
            return false;
        }
    }
}
