/*
 * Pushes a capsule collider out of overlapping geometry by giving the collider target dimensions
 * for a while. It then makes up to four passes that query overlaps around two end-sphere centers,
 * merge the penetration vectors into one push, and move the trial pose, head and tail by it. After
 * the passes the collider's own dimensions and enabled state are put back, and a final capsule
 * check decides success. CapsuleDimensions holds a shape snapshot with precomputed local
 * end-sphere centers. DrawGizmos shows the end spheres left by the last call.
 */
using UnityEngine;

public class CapsuelColldierDepenetrationHelper
{
    /// <summary>
    /// The order gives 0, 1 and 2 for X, Y and Z, matching CapsuleCollider.direction, since
    /// ComputeDepenetration casts these values straight to int.
    /// </summary>
    public enum CapsuleDirecction
    {
        AxisX,
        AxisY,
        AxisZ,
    }

    /// <summary>
    /// Immutable snapshot of a capsule's shape, used both to reshape the collider and to put its
    /// old shape back.
    /// </summary>
    public class CapsuleDimensions
    {
        internal readonly float Radius;
        internal readonly float Height;
        internal readonly Vector3 Center;
        internal readonly Vector3 PointLocal1;
        internal readonly Vector3 PointLocal2;
        internal readonly CapsuleDirecction Direction;
        
        internal CapsuleDimensions(float radius, float height, Vector3 centerOffset, CapsuleDirecction direction)
        {
            Radius = radius;
            Height = height;
            Center = centerOffset;
            Direction = direction;

            // Stays zero for any enum value outside the three axes, and then both end points
            // collapse onto the center.
            var dir = Vector3.zero;
            if(direction == CapsuleDirecction.AxisX)
                dir = Vector3.right;
            else if(direction == CapsuleDirecction.AxisY)
                dir = Vector3.up;
            else if(direction == CapsuleDirecction.AxisZ)
                dir = Vector3.forward;

            // The half-length of the straight section. For example, height 2 and radius 0.5 give
            // 0.5, so the end-sphere centers sit at center ±0.5 along the axis. A height below
            // twice the radius makes the factor negative, which swaps the two points.
            dir *= height * .5f - radius;

            PointLocal1 = centerOffset + dir;
            PointLocal2 = centerOffset - dir;
        }

        /// <summary>
        /// TransformPoint also applies the transform's scale, while the position-and-rotation
        /// overloads below apply only rotation and translation.
        /// </summary>
        public Vector3 Point1World(Transform t)
            => t.TransformPoint(PointLocal1);

        public Vector3 Point1World(Vector3 pos, Quaternion rot)
            => rot * PointLocal1 + pos;

        public Vector3 Point2World(Transform t)
            => t.TransformPoint(PointLocal2);

        public Vector3 Point2World(Vector3 pos, Quaternion rot)
            => rot * PointLocal2 + pos;
    }

    /// <summary>
    /// Size of both scratch buffers. An overlap query that fills all of them ends the passes early.
    /// </summary>
    private const int BufferLength = 100;

    private CapsuleCollider _capsuleCollider;
    private Collider[] _colliders;
    private Vector3[] _depenetrationVectors;

    // for debugging we store these points; they are only valid after a call has been made to ComputeDepenetration
    private Vector3 _head;
    private Vector3 _tail;
    private float _radius;

    public CapsuelColldierDepenetrationHelper(CapsuleCollider capsuleCollider)
    {
        _capsuleCollider = capsuleCollider;
        _colliders = new Collider[BufferLength];
        _depenetrationVectors = new Vector3[BufferLength];
    }

    /// <summary>
    /// Draws the head and tail spheres as they were after the most recent ComputeDepenetration.
    /// Before any call, both are zero-radius spheres at the origin.
    /// </summary>
    public void DrawGizmos()
    {
        Gizmos.DrawWireSphere(_head, _radius);
        Gizmos.DrawWireSphere(_tail, _radius);
    }

    /// <param name="currentDimensions">
    /// We need to set the capsule collider params to target dimensions temporarily, so that we need to store the current ones an reset to them after completing.
    /// </param>
    internal bool ComputeDepenetration(
        CapsuleDimensions currentDimensions,
        CapsuleDimensions targetDimensions,
        Vector3 startPosition,
        Quaternion startRotation,
        Vector3 startHeadPosition,
        Vector3 startTailPosition,
        LayerMask layerMask,
        out Vector3 totalDepenetration)
    {

        // The caller's enabled state is saved so it can be put back once the passes finish.
        var initEnabled = _capsuleCollider.enabled;
        _capsuleCollider.enabled = true;

        // The target shape is written onto the collider so ComputePenetration measures the target
        // dimensions. The current dimensions are written back after the loop.
        _capsuleCollider.direction = (int)targetDimensions.Direction;
        _capsuleCollider.center = targetDimensions.Center;
        _capsuleCollider.radius = targetDimensions.Radius;
        _capsuleCollider.height = targetDimensions.Height;

        Vector3 depenetration = Vector3.zero;
        var pos = startPosition;
        var rot = startRotation;

        // this needs to be a member for the debug computation to be correct
        _radius = targetDimensions.Radius;
        // The end points come from the caller rather than from targetDimensions. Each pass moves
        // them by the same push as pos.
        _head = startHeadPosition;
        _tail = startTailPosition;

        // Each pass moves by one merged push, so deep or layered overlaps may need several passes.
        // Four is the hard limit.
        const int Iterations = 4;
        for(int iteration = 0; iteration < Iterations; iteration++)
        {
            var collidersLength = Physics.OverlapCapsuleNonAlloc(
                _head,
                _tail,
                _radius,
                _colliders,
                layerMask.value);

            // No overlaps means there is nothing left to push. A full buffer means some colliders
            // may be missing from the results, so the loop stops and leaves the verdict to the
            // final check.
            if(collidersLength == 0 || collidersLength == BufferLength)
                break;

            Vector3 normalizedDepenetration = Vector3.zero;

            for(int i = 0; i < collidersLength; i++)
            {
                // The trial pos and rot are passed instead of the collider's transform, so the
                // pose is tested without moving the object. Each result is stored as a vector so
                // it can be projected below.
                Physics.ComputePenetration(
                    _capsuleCollider,
                    pos,
                    rot,
                    _colliders[i],
                    _colliders[i].transform.position,
                    _colliders[i].transform.rotation,
                    out var direction,
                    out var distance);

                _depenetrationVectors[i] = direction * distance;
                normalizedDepenetration += _depenetrationVectors[i];
            }

            // If the pushes cancel each other out, the sum is zero and normalizing leaves it zero,
            // so this pass makes no move.
            normalizedDepenetration.Normalize();
            depenetration = Vector3.zero;

            if(collidersLength > 0)
            {
                // The push length is the largest projection of any single vector onto the merged
                // direction, not their sum. For example, pushes (0,0.2,0) and (0.1,0.1,0) sum to a
                // direction of about (0.316,0.949,0), project to 0.190 and 0.126, and give a push
                // of 0.190.
                var sqrDistance = 0f;
                for(int i = 0; i < collidersLength; i++)
                {
                    var proj = Vector3.Project(_depenetrationVectors[i], normalizedDepenetration);
                    sqrDistance = Mathf.Max(sqrDistance, proj.sqrMagnitude);
                }

                var distance = Mathf.Sqrt(sqrDistance);
                depenetration = normalizedDepenetration * distance;
            }

            // A 1% overshoot leaves the capsule just clear of the surfaces instead of touching
            // them.
            depenetration *= 1.01f;

            pos += depenetration;
            _head += depenetration;
            _tail += depenetration;
        }

        // Puts the caller's shape back whether or not depenetration succeeded.
        _capsuleCollider.direction = (int)currentDimensions.Direction;
        _capsuleCollider.center = currentDimensions.Center;
        _capsuleCollider.radius = currentDimensions.Radius;
        _capsuleCollider.height = currentDimensions.Height;

        _capsuleCollider.enabled = initEnabled;

        // Success depends only on whether the final head and tail, with the target radius, still
        // touch anything in layerMask. How the loop ended plays no part.
        var isOK = !Physics.CheckCapsule(
            _head,
            _tail,
            _radius,
            layerMask.value);

        if(!isOK)
        {
            totalDepenetration = Vector3.zero;
            return false;
        }
        else
        {
            // The reported offset is the total movement of pos across all passes.
            totalDepenetration = pos - startPosition;
            return true;
        }
    }
}
