// Stand-in for the Unity engine: Transform (position, rotation and scale in a parent-child hierarchy).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
    public class Transform : Component, IEnumerable {
        Transform parentTransform;
        readonly List<Transform> children = new List<Transform>();
        Vector3 localPos = Vector3.zero;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        internal Transform() { }

        internal IReadOnlyList<Transform> Children => children;

        public Vector3 localPosition {
            get { return localPos; }
            set { localPos = value; }
        }

        public Quaternion localRotation {
            get { return localRot; }
            set { localRot = value; }
        }

        public Vector3 localScale {
            get { return localScl; }
            set { localScl = value; }
        }

        public Vector3 position {
            get { return parentTransform == null ? localPos : parentTransform.TransformPoint(localPos); }
            set { localPos = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation {
            get { return parentTransform == null ? localRot : parentTransform.rotation * localRot; }
            set { localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        /// <summary>
        /// Multiplies the local scales axis by axis up the parent chain and ignores the parents'
        /// rotations. Unity derives lossyScale from the world matrix, so the two can differ when a
        /// parent is rotated and scaled non-uniformly.
        /// </summary>
        public Vector3 lossyScale {
            get { return parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl); }
        }

        public Vector3 eulerAngles {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 right {
            get { return rotation * Vector3.right; }
            set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
        }

        public Transform parent {
            get { return parentTransform; }
            set { SetParent(value, true); }
        }

        public Transform root {
            get {
                var t = this;
                while (t.parentTransform != null) { t = t.parentTransform; }
                return t;
            }
        }

        public int childCount => children.Count;

        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list here, where Unity
        /// throws a UnityException for an out-of-bounds child.
        /// </summary>
        public Transform GetChild(int index) { return children[index]; }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }

        /// <summary>
        /// This stub does not check whether newParent is this transform or one of its descendants,
        /// unlike Unity, which refuses such a parent.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays) {
            if (newParent == parentTransform) { return; }
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scl = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) {
                position = pos;
                rotation = rot;
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScl = new Vector3(SafeDiv(scl.x, ps.x), SafeDiv(scl.y, ps.y), SafeDiv(scl.z, ps.z));
            }
            bool isActive = gameObject.activeInHierarchy;
            if (!wasActive && isActive) { Scene.OnBecameActive(gameObject); }
            else if (wasActive && !isActive) { Scene.OnBecameInactive(gameObject); }
        }

        internal void SetParentSilently(Transform newParent) {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        static float SafeDiv(float a, float b) { return b == 0f ? 0f : a / b; }

        /// <summary>Finds a descendant by a slash-separated path of child names ("" is this transform).</summary>
        public Transform Find(string path) {
            if (string.IsNullOrEmpty(path)) { return this; }
            Transform t = this;
            foreach (var part in path.Split('/')) {
                Transform next = null;
                foreach (var c in t.children) {
                    if (c.name == part) { next = c; break; }
                }
                if (next == null) { return null; }
                t = next;
            }
            return t;
        }

        public Vector3 TransformPoint(Vector3 p) {
            Vector3 local = localPos + localRot * Vector3.Scale(localScl, p);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }

        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }

        public Vector3 InverseTransformPoint(Vector3 p) {
            Vector3 inParent = parentTransform == null ? p : parentTransform.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRot) * (inParent - localPos);
            return new Vector3(SafeDiv(v.x, localScl.x), SafeDiv(v.y, localScl.y), SafeDiv(v.z, localScl.z));
        }

        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }

        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }

        public void RotateAround(Vector3 point, Vector3 axis, float angle) {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp) {
            Vector3 d = worldPosition - position;
            if (d != Vector3.zero) { rotation = Quaternion.LookRotation(d, worldUp); }
        }

        public IEnumerator GetEnumerator() { return new List<Transform>(children).GetEnumerator(); }
    }
}
