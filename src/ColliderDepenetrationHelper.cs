/*
 * Pushes any collider out of overlapping geometry in layerMask using up to four passes. Candidates
 * are found with a sphere that encloses the collider's bounds, moved to the requested start pose.
 * The collider itself is removed from the candidates, the penetrations are merged into one push,
 * and the pose and sphere move together. The result counts as success only when a pass finds no
 * other collider, or finds a zero push with no separation reported. The collider's enabled state
 * is restored before returning.
 */
using UnityEngine;

public class ColliderDepenetrationHelper
{
    private const int BufferLength = 100;

    /// <summary>
    /// Set on every call and used only during that call.
    /// </summary>
    private Collider _targetCollider;
    private Collider[] _colliders;
    private Vector3[] _depenetrationVectors;

    public ColliderDepenetrationHelper()
    {
        _colliders = new Collider[BufferLength];
        _depenetrationVectors = new Vector3[BufferLength];
    }

    // returns false if the depenetration failed
    public bool ComputeDepenetration(
        Collider col,
        Quaternion startRotation,
        Vector3 startPosition,
        LayerMask layerMask,
        out Vector3 totalDepenetration)
    {
        _targetCollider = col;
        var initEnabled = _targetCollider.enabled;
        _targetCollider.enabled = true;

        Vector3 depenetration = Vector3.zero;
        var pos = startPosition;
        var rot = startRotation;

        // The length of the half-diagonal of the world bounding box gives a sphere that encloses
        // the whole box.
        float boundsRadius = _targetCollider.bounds.extents.magnitude;
        // Moves the bounds center into the start pose. It takes the center's offset from the
        // transform position, undoes the current rotation, applies startRotation, and adds
        // startPosition.
        Vector3 boundsCenter = startPosition + startRotation * (Quaternion.Inverse(_targetCollider.transform.rotation) * (_targetCollider.bounds.center - _targetCollider.transform.position));

        bool depenetratationSuccesful = false;

        const int Iterations = 4;
        for(int iteration = 0; iteration < Iterations; iteration++)
        {
            var collidersLength = Physics.OverlapSphereNonAlloc(boundsCenter, boundsRadius, _colliders, layerMask.value);
            for(int i = 0; i < collidersLength; i++)
            {
                // Swap-removes the collider itself by moving the last result into its slot and
                // shrinking the count. Only the first match is removed.
                if(_colliders[i] == _targetCollider)
                {
                    _colliders[i] = _colliders[--collidersLength];
                    break;
                }
            }
                
            // No other collider lies inside the sphere, so the current pos counts as resolved.
            if(collidersLength <= 0)
            {
                depenetratationSuccesful = true;

                // For box colliders this only logs a CheckBox result at the sphere center. It does
                // not change the returned value.
                if(col is BoxCollider)
                {
                    var bc = col as BoxCollider;
                    Debug.Log( " checkbox " + Physics.CheckBox(boundsCenter, bc.size*.5f, bc.transform.rotation, layerMask.value) + " sz:" + (bc.size*.5f).ToString("f5"));
                }
                break;
            }

            Vector3 normalizedDepenetration = Vector3.zero;
            bool anyPush = false;

            for(int i = 0; i < collidersLength; i++)
            {
                Physics.ComputePenetration(
                    _targetCollider,
                    pos,
                    rot,
                    _colliders[i],
                    _colliders[i].transform.position,
                    _colliders[i].transform.rotation,
                    out var direction,
                    out var distance);

                _depenetrationVectors[i] = direction * distance;
                // Records whether any candidate reported a real separation, which the zero-push
                // check below relies on.
                if(distance > 0f) anyPush = true;
                normalizedDepenetration += _depenetrationVectors[i];
            }

            normalizedDepenetration.Normalize();
            depenetration = Vector3.zero;

            if(collidersLength > 0)
            {
                // As in the capsule helper, the push length is the largest projection onto the
                // merged direction. For example, projections of 0.19 and 0.13 give a push of 0.19.
                var sqrDistance = 0f;
                for(int i = 0; i < collidersLength; i++)
                {
                    var proj = Vector3.Project(_depenetrationVectors[i], normalizedDepenetration);
                    sqrDistance = Mathf.Max(sqrDistance, proj.sqrMagnitude);
                }

                var distance = Mathf.Sqrt(sqrDistance);
                depenetration = normalizedDepenetration * distance;
            }

            // A zero push with no candidate reporting a separation leaves nothing to resolve and
            // counts as success; opposing pushes that cancel out count as failure.
            if(depenetration.sqrMagnitude == 0.0f)
            {
                depenetratationSuccesful = !anyPush;
                break;
            }

            // A 1% overshoot leaves the collider just outside the surfaces.
            depenetration *= 1.01f;

            pos += depenetration;
            // The query sphere moves with the pose so the next pass searches around the new
            // position.
            boundsCenter += depenetration;
        }

        _targetCollider.enabled = initEnabled;

        // If all four passes run without reaching one of the success exits, the call returns false
        // even though pos has moved.
        if(!depenetratationSuccesful)
        {
            totalDepenetration = Vector3.zero;
            return false;
        }
        else
        {
            totalDepenetration = pos - startPosition;
            return true;
        }
    }
}
