/*
 * Fixed test answers for the apparent-gravity callbacks. Both ground choices take the closest
 * candidate, new ground starts the base frame facing world forward, nothing happens after the
 * new-ground calculation, capsule projectile prediction is never forced, and each update turns the
 * base frame forward at turningAngularVelocity.
 */
using UnityEngine;

public class TestHarnessPerBrainCalcApparentGravity : IPerBrainCalcApparentGravity
{
    ///////////////////////////////////////////////////////
    /// Test Harness 
    ///////////////////////////////////////////////////////
    public float turningAngularVelocity = 0.0f;
    public Transform hips;

    public virtual GroundColliderManager.RigidBodyGroundData
            OnUpdateAgFrame_ChooseBestGroundDataForEffector_1_0(
                            GroundColliderManager.GroundDataSet groundDatas)
    {
        // Delegates to the closest-candidate selection, at both the single-effector and the
        // combined stage.
        return GroundColliderManager.ChooseBestGroundDataForEffector_Closest_1_0(groundDatas);
    }

    public virtual GroundColliderManager.RigidBodyGroundData 
              OnUpdateAgFrame_ChooseBestGroundDataFromEffectorDatas_1_1
                            (GroundColliderManager.EffectorGround[] effectorDatas)
    {
        return GroundColliderManager.ChooseBestGroundDataFromEffectorDatas_Closest_1_1(effectorDatas);
    }

    //IF A NEW GROUND DATA HAS CHOSEN, THEN WITH YOU FRST BASE FRM VECTOR
    public Vector3 OnUpdateAgFrame_InitBaseFrmFwdOnNewGround_wld_2_0(InertialReferenceFrame apparentGravityFrame,
                                                GroundColliderManager.RigidBodyGroundData bestCollider,
                                                GroundColliderManager.RigidBodyGroundData prevBest,
                                                int frm)
    {
        return Vector3.forward;
    }

    public void OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(InertialReferenceFrame apparentGravityFrame)
    {
    }

    public Vector3 OnUpdateAgFrame_UpdateBaseFrameForward_ag_2_1(Quaternion apparentGravUp2gravUp_wld,
                                                        Vector3 baseFrameFwd_ag)
    {
        // Converts rad/s to degrees for one fixed step and negates it, so a positive rate turns
        // forward toward the left about up; 1 rad/s with a 0.02 s step turns about 1.146 degrees
        // per call.
        return Quaternion.AngleAxis(-turningAngularVelocity * Mathf.Rad2Deg * Time.fixedDeltaTime, Vector3.up) * baseFrameFwd_ag;
    }

    public bool ForceProjectileCapsulePredition()
    {
        return false;
    }
}
