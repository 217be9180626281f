// Stand-in for the Unity engine: Rigidbody (plain integrator of forces and gravity, no collision response).
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public class Rigidbody : Component {
        float bodyMass = 1f;
        Vector3 linearVelocity;
        Vector3 spin;
        bool gravity = true;
        bool kinematic;
        float maxSpin = 7f;
        int? iterations;
        int? velocityIterations;
        bool rotationFrozen;

        bool comSet;
        Vector3 com;
        bool tensorSet;
        Vector3 tensor;
        bool tensorRotationSet;
        Quaternion tensorRotation = Quaternion.identity;

        // Accumulated until the next physics step (ForceMode rules).
        Vector3 force, acceleration, velocityChange;
        Vector3 torque, angularAcceleration, angularImpulse, angularVelocityChange;

        public float mass {
            get { return bodyMass; }
            set { bodyMass = value; }
        }

        /// <summary>Velocity of the centre of mass, world space.</summary>
        public Vector3 velocity {
            get { return linearVelocity; }
            set { linearVelocity = value; }
        }

        /// <summary>Angular velocity in radians per second, world space.</summary>
        public Vector3 angularVelocity {
            get { return spin; }
            set { spin = value; }
        }

        public bool useGravity {
            get { return gravity; }
            set { gravity = value; }
        }

        /// <summary>A kinematic body is moved only by its Transform; the step does not integrate it.</summary>
        public bool isKinematic {
            get { return kinematic; }
            set { kinematic = value; }
        }

        public float maxAngularVelocity {
            get { return maxSpin; }
            set { maxSpin = value; }
        }

        public int solverIterations {
            get { return iterations ?? Physics.defaultSolverIterations; }
            set { iterations = value; }
        }

        public int solverVelocityIterations {
            get { return velocityIterations ?? Physics.defaultSolverVelocityIterations; }
            set { velocityIterations = value; }
        }

        /// <summary>A body with its rotation frozen does not spin in the step.</summary>
        public bool freezeRotation {
            get { return rotationFrozen; }
            set { rotationFrozen = value; }
        }

        /// <summary>The world position of the body: its Transform's.</summary>
        public Vector3 position {
            get { return transform.position; }
            set { transform.position = value; }
        }

        /// <summary>The world rotation of the body: its Transform's.</summary>
        public Quaternion rotation {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        /// <summary>Centre of mass in the body's frame (its position and rotation). Unless set, the centre of the body's
        /// colliders' box in that frame, or zero without colliders.</summary>
        public Vector3 centerOfMass {
            get {
                if (comSet) { return com; }
                Aabb box;
                return LocalColliderBox(out box) ? box.Center : Vector3.zero;
            }
            set {
                com = value;
                comSet = true;
            }
        }

        /// <summary>The diagonal inertia tensor in the frame inertiaTensorRotation. Unless set, that of a solid box of the
        /// body's mass the size of its colliders' box in the body frame (a unit cube without colliders).</summary>
        public Vector3 inertiaTensor {
            get {
                if (tensorSet) { return tensor; }
                Aabb box;
                Vector3 s = LocalColliderBox(out box) ? box.max - box.min : Vector3.one;
                float k = bodyMass / 12f;
                return new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
            }
            set {
                tensor = value;
                tensorSet = true;
            }
        }

        public Quaternion inertiaTensorRotation {
            get { return tensorRotationSet ? tensorRotation : Quaternion.identity; }
            set {
                tensorRotation = value;
                tensorRotationSet = true;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) {
            switch (mode) {
                case ForceMode.Force: this.force += force; break;
                case ForceMode.Acceleration: acceleration += force; break;
                case ForceMode.Impulse: velocityChange += bodyMass > 0f ? force / bodyMass : Vector3.zero; break;
                case ForceMode.VelocityChange: velocityChange += force; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) {
            switch (mode) {
                case ForceMode.Force: this.torque += torque; break;
                case ForceMode.Acceleration: angularAcceleration += torque; break;
                case ForceMode.Impulse: angularImpulse += torque; break;
                case ForceMode.VelocityChange: angularVelocityChange += torque; break;
            }
        }

        /// <summary>Velocity of the body at a world point: v + w x (p - world centre of mass).</summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) {
            return linearVelocity + Vector3.Cross(spin, worldPoint - WorldCenterOfMass);
        }

        /// <summary>Sweeps the world boxes of the body's colliders along direction against the other enabled colliders of
        /// the scene (every layer, but not pairs set by Physics.IgnoreCollision); one hit per collider met, the nearest.
        /// Colliders the body already overlaps are not reported.</summary>
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance = Mathf.Infinity,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            var hits = new List<RaycastHit>();
            if (!(direction.sqrMagnitude > 1e-20f)) { return hits.ToArray(); }
            Vector3 d = direction / direction.magnitude;
            var own = OwnColliders();
            own.RemoveAll(c => c.isTrigger);
            foreach (var other in Physics.QueryColliders(Physics.AllLayers, queryTriggerInteraction)) {
                if (other.attachedRigidbody == this) { continue; }
                Aabb otherBox = other.WorldBox;
                bool found = false;
                RaycastHit best = default(RaycastHit);
                foreach (var mine in own) {
                    if (Physics.IsIgnored(mine, other)) { continue; }
                    Aabb myBox = mine.WorldBox;
                    float t;
                    Vector3 n;
                    if (!PhysicsGeometry.RayBox(myBox.Center, d, otherBox.Grown(myBox.Extents), maxDistance, out t, out n)) { continue; }
                    if (found && t >= best.distance) { continue; }
                    found = true;
                    best = new RaycastHit(other, otherBox.Clamp(myBox.Center + d * t), n, t);
                }
                if (found) { hits.Add(best); }
            }
            return hits.ToArray();
        }

        internal Vector3 WorldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        /// <summary>The enabled colliders attached to this body (on it or its children, not under another body).</summary>
        internal List<Collider> OwnColliders() {
            var list = new List<Collider>();
            foreach (var c in GetComponentsInChildren<Collider>()) {
                if (c.enabled && c.attachedRigidbody == this) { list.Add(c); }
            }
            return list;
        }

        /// <summary>The box of the body's colliders in the body frame (position and rotation, world scale).</summary>
        bool LocalColliderBox(out Aabb box) {
            box = default(Aabb);
            bool any = false;
            Vector3 origin = transform.position;
            Quaternion frame = transform.rotation;
            foreach (var c in OwnColliders()) {
                Aabb b = c.Shape.BoundsIn(origin, frame);
                box = any ? box.Union(b) : b;
                any = true;
            }
            return any;
        }

        /// <summary>One step of the integrator: forces, torques and gravity into the velocities, which move the pose (a
        /// turn about the centre of mass). Gives the new pose; false when the body does not move.</summary>
        internal bool Integrate(float dt, out Vector3 newPosition, out Quaternion newRotation) {
            Vector3 pos = transform.position;
            Quaternion rot = transform.rotation;
            newPosition = pos;
            newRotation = rot;

            Vector3 linear = acceleration + (bodyMass > 0f ? force / bodyMass : Vector3.zero);
            if (gravity) { linear += Physics.gravity; }
            linearVelocity += linear * dt + velocityChange;

            Quaternion inertiaFrame = rot * inertiaTensorRotation;
            Quaternion toInertia = Quaternion.Inverse(inertiaFrame);
            Vector3 inertia = inertiaTensor;
            Vector3 perInertia = torque * dt + angularImpulse;
            spin += inertiaFrame * DivideByInertia(toInertia * perInertia, inertia)
                + angularAcceleration * dt + angularVelocityChange;
            ClearForces();

            if (rotationFrozen) { spin = Vector3.zero; }
            float w = spin.magnitude;
            if (w > maxSpin && w > 0f) {
                spin = spin * (maxSpin / w);
                w = maxSpin;
            }
            if (linearVelocity.sqrMagnitude == 0f && w == 0f) { return false; }

            Vector3 localCom = centerOfMass;
            Vector3 worldCom = pos + rot * localCom + linearVelocity * dt;
            if (w > 0f) {
                newRotation = Normalized(Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, spin / w) * rot);
            }
            newPosition = worldCom - newRotation * localCom;
            return true;
        }

        internal void ClearForces() {
            force = acceleration = velocityChange = Vector3.zero;
            torque = angularAcceleration = angularImpulse = angularVelocityChange = Vector3.zero;
        }

        static Vector3 DivideByInertia(Vector3 v, Vector3 inertia) {
            return new Vector3(
                inertia.x > 0f ? v.x / inertia.x : 0f,
                inertia.y > 0f ? v.y / inertia.y : 0f,
                inertia.z > 0f ? v.z / inertia.z : 0f);
        }

        static Quaternion Normalized(Quaternion q) {
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return n > 0f ? new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n) : Quaternion.identity;
        }
    }
}
