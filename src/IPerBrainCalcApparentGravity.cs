/*
 * Per-brain hooks for updating the apparent gravity frame, with method suffixes numbering the
 * stages. In the first stage, the best ground data is chosen from either a ground data set or
 * effector data. In the second stage, the base frame forward is initialised on new ground from the
 * current and previous best colliders, then rotated, and a final hook runs once the frames are
 * calculated.
 */
using UnityEngine;

public interface IPerBrainCalcApparentGravity
{
    GroundColliderManager.RigidBodyGroundData OnUpdateAgFrame_ChooseBestGroundDataForEffector_1_0(GroundColliderManager.GroundDataSet groundDatas);

    GroundColliderManager.RigidBodyGroundData OnUpdateAgFrame_ChooseBestGroundDataFromEffectorDatas_1_1(GroundColliderManager.EffectorGround[] effectorDatas);

    Vector3 OnUpdateAgFrame_InitBaseFrmFwdOnNewGround_wld_2_0(InertialReferenceFrame apparentGravityFrame
        , GroundColliderManager.RigidBodyGroundData bestCollider, GroundColliderManager.RigidBodyGroundData prevBest, int frm);

    Vector3 OnUpdateAgFrame_UpdateBaseFrameForward_ag_2_1(Quaternion apparentGravUp2gravUp_wld, Vector3 baseFrameFwd_ag);

    void OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(InertialReferenceFrame apparentGravityFrame);

    bool ForceProjectileCapsulePredition();

}
