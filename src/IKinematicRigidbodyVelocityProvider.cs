/*
 * Gives a body's linear, point and angular velocity for a frame number.
 */
using UnityEngine;

public interface IKinematicRigidbodyVelocityProvider
{
    Vector3 GetVelocity(int frm);

    Vector3 GetVelocityAtPoint(Vector3 point, int frm);

    Vector3 GetAngularVelocity(int frm);
}
