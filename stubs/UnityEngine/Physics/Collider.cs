// Stand-in for the Unity engine: Collider, BoxCollider, SphereCollider, CapsuleCollider (shapes kept; queried by world box).
using System;

namespace UnityEngine {
    public class Collider : Component {
        bool isEnabled = true;
        bool trigger;

        /// <summary>A disabled collider is not found by any query.</summary>
        public bool enabled {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        public bool isTrigger {
            get { return trigger; }
            set { trigger = value; }
        }

        /// <summary>The Rigidbody on this GameObject or the nearest parent that has one; null for a static collider.</summary>
        public Rigidbody attachedRigidbody {
            get {
                for (Transform t = transform; t != null; t = t.parent) {
                    var rb = t.GetComponent<Rigidbody>();
                    if (rb != null) { return rb; }
                }
                return null;
            }
        }

        /// <summary>The world axis-aligned box of the shape; empty when the collider is disabled or its GameObject inactive.</summary>
        public Bounds bounds {
            get {
                if (!IsLive) { return new Bounds(Vector3.zero, Vector3.zero); }
                return WorldBox.ToBounds();
            }
        }

        /// <summary>The point of the collider's world box nearest to position (position itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position) {
            return WorldBox.Clamp(position);
        }

        /// <summary>A ray against this collider alone (its world box), whatever its layer.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) {
            hitInfo = default(RaycastHit);
            Vector3 d = ray.direction;
            if (!IsLive || !PhysicsGeometry.IsFinite(ray.origin) || !(d.sqrMagnitude > 1e-20f)) { return false; }
            d = d / d.magnitude;
            float t;
            Vector3 n;
            if (!PhysicsGeometry.RayBox(ray.origin, d, WorldBox, maxDistance, out t, out n)) { return false; }
            hitInfo = new RaycastHit(this, ray.origin + d * t, n, t);
            return true;
        }

        internal bool IsLive => isEnabled && gameObject != null && gameObject.activeInHierarchy;

        internal Aabb WorldBox => Shape.WorldBounds();

        /// <summary>The shape under the Transform's world pose and lossy scale.</summary>
        internal PhysicsShape Shape => ShapeAt(transform.position, transform.rotation);

        /// <summary>The shape as it would be with the Transform at (position, rotation), keeping its scale.</summary>
        internal PhysicsShape ShapeAt(Vector3 position, Quaternion rotation) {
            Vector3 s = transform.lossyScale;
            return MakeShape(position, rotation, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
        }

        /// <summary>A collider of no known shape is a point at its Transform.</summary>
        internal virtual PhysicsShape MakeShape(Vector3 position, Quaternion rotation, Vector3 scale) {
            return new PhysicsShape { kind = PhysicsShape.Kind.Sphere, center = position, radius = 0f };
        }
    }

    public class BoxCollider : Collider {
        Vector3 boxCenter = Vector3.zero;
        Vector3 boxSize = Vector3.one;

        public Vector3 center {
            get { return boxCenter; }
            set { boxCenter = value; }
        }

        public Vector3 size {
            get { return boxSize; }
            set { boxSize = value; }
        }

        internal override PhysicsShape MakeShape(Vector3 position, Quaternion rotation, Vector3 scale) {
            Vector3 half = Vector3.Scale(boxSize, scale) * 0.5f;
            return new PhysicsShape {
                kind = PhysicsShape.Kind.Box,
                center = position + rotation * Vector3.Scale(boxCenter, scale),
                halfX = rotation * new Vector3(Math.Abs(half.x), 0f, 0f),
                halfY = rotation * new Vector3(0f, Math.Abs(half.y), 0f),
                halfZ = rotation * new Vector3(0f, 0f, Math.Abs(half.z))
            };
        }
    }

    public class SphereCollider : Collider {
        Vector3 sphereCenter = Vector3.zero;
        float sphereRadius = 0.5f;

        public Vector3 center {
            get { return sphereCenter; }
            set { sphereCenter = value; }
        }

        public float radius {
            get { return sphereRadius; }
            set { sphereRadius = value; }
        }

        internal override PhysicsShape MakeShape(Vector3 position, Quaternion rotation, Vector3 scale) {
            return new PhysicsShape {
                kind = PhysicsShape.Kind.Sphere,
                center = position + rotation * Vector3.Scale(sphereCenter, scale),
                radius = Math.Abs(sphereRadius) * Math.Max(scale.x, Math.Max(scale.y, scale.z))
            };
        }
    }

    public class CapsuleCollider : Collider {
        Vector3 capsuleCenter = Vector3.zero;
        float capsuleRadius = 0.5f;
        float capsuleHeight = 2f;
        int capsuleDirection = 1;

        public Vector3 center {
            get { return capsuleCenter; }
            set { capsuleCenter = value; }
        }

        public float radius {
            get { return capsuleRadius; }
            set { capsuleRadius = value; }
        }

        public float height {
            get { return capsuleHeight; }
            set { capsuleHeight = value; }
        }

        /// <summary>The axis the capsule runs along: 0 = x, 1 = y, 2 = z.</summary>
        public int direction {
            get { return capsuleDirection; }
            set { capsuleDirection = value; }
        }

        internal override PhysicsShape MakeShape(Vector3 position, Quaternion rotation, Vector3 scale) {
            int k = Math.Clamp(capsuleDirection, 0, 2);
            float along = PhysicsGeometry.Get(scale, k);
            float across = Math.Max(PhysicsGeometry.Get(scale, (k + 1) % 3), PhysicsGeometry.Get(scale, (k + 2) % 3));
            float r = Math.Abs(capsuleRadius) * across;
            float half = Math.Max(Math.Abs(capsuleHeight) * along * 0.5f - r, 0f);
            Vector3 c = position + rotation * Vector3.Scale(capsuleCenter, scale);
            Vector3 axis = rotation * PhysicsGeometry.Axis(k);
            return new PhysicsShape {
                kind = PhysicsShape.Kind.Capsule,
                center = c,
                p1 = c + axis * half,
                p2 = c - axis * half,
                radius = r
            };
        }
    }
}
