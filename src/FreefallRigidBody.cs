/*
 * Draws the base gizmos, then the jerk/acceleration tracker's gizmos at each transform in
 * testPnts.
 */
using UnityEngine;

public class FreefallRigidBody : GroundRigidBodyBase
{
    public Transform testPnt;

    public override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        foreach (Transform pnt in testPnts)
        {
            _jerkAndAccelerationTracker.DoDrawGizmos(pnt.position);
        }

    }
}
