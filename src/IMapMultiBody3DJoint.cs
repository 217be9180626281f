/*
 * Maps a joint built from one or more linked rigidbodies to reference motion. It applies a PD
 * value per link index and copies reference angles, angular velocities and transform rotations. It
 * also sets joint limits.
 */
using UnityEngine;

public interface IMapMultiBody3DJoint
{
    void CalcAndApplyPDValueForDOF(int linkIdx, float targetAngle, float targetVelocity);

    void DoCheck();

    Vector3 GetAngularVelocityOfJointInBaseFrame();

    Vector3 GetAngVelocitiesFromReferenceInLocalBasis();

    Rigidbody GetDeepestLink();

    float GetMass();

    int GetNumLinks();

    Vector3 GetTransformRotationsFromReferencEulerDeg();

    /// <summary>
    /// The position and velocity arrays come with a bool coverage array and the integer
    /// numBaseDOFFudge.
    /// </summary>
    void SetAnglesAndAngVelocitesToReference(float[] p, float[] v, bool[] coverageTest, int numBaseDOFFudge);

    void SetAngVelocitiesToReference();

    void SetJointLimits();

    void SetTransformRotationsToReference();
}
