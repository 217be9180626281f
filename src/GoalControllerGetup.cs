/*
 * Drives a get-up goal: each step the desired facing comes from the current rig pose through
 * BaseFrameFinder.CalcHeading_Wld, using the torso-up direction and the body forward as seen in
 * the apparent gravity frame, and the goal keeps zero ground speed and a forward velocity heading.
 * The same pose-derived heading seeds the base frame forward both when new ground is found and on
 * each base frame update, so the base frame follows how the body lies. The goal counts as complete
 * once the IsStandingCalculator installed in the constructor reports standing for the current
 * frame.
 */
using UnityEngine;


public class GoalControllerGetup : GoalControllerBase {

    /// <summary>
    /// Installs the standing test that IsCompleted later reads, then initialises this brain's goal
    /// data.
    /// </summary>
    public GoalControllerGetup(BugCrawlerAgentSharedReferences a, BugCrawlerAgentPerBrainData pbd, LifecycleTracker st, BugAgentGoals g) :
        base(a, pbd, st, g) {
        pbd.observationCollector.SetIsStandingCalculator(new IsStandingCalculator(pbd));
        Vector3 v = a.bugController.hips.transform.forward;
        v.y = 0;
        v.Normalize();

        perBrainData.goalData.Init(pbd);
    }


    /// <summary>
    /// SetGoalDataFromRigPose refreshes the goal heading every step, so a reset picks up the body's
    /// present facing.
    /// </summary>
    public override Vector3 AgentReset_GetReferenceHeadingPlusInitialOffset_wld_2D() {

        //yes return the goal not the initial goal. 

        return perBrainData.goalData.GetGoalReferenceHeading_wld(stepTracker.frameCounter);
    }

    public override void OnAgentReset() {
      
    }

 

    public override void OnJumpEnteredAirbourne() {

    }

    public override void PreCollectObservations_PostUpdateApparentGravityFrameAndBaseFrame() {
        SetGoalDataFromRigPose();
    }

    /// <summary>
    /// The apparent-gravity-to-world rotation is inverted inside CalcHeadingFromPose_wld, which
    /// gives CalcHeading_Wld the world-to-apparent-gravity rotation it expects.
    /// </summary>
    public override Vector3 OnUpdateAgFrame_InitBaseFrmFwdOnNewGround_wld_2_0(InertialReferenceFrame apparentGravityFrame, GroundColliderManager.RigidBodyGroundData bestCollider,
        GroundColliderManager.RigidBodyGroundData prevBest, int frm) {
        return CalcHeadingFromPose_wld(perBrainData.baseFrm.GetApparentGravity2WldGravRot(stepTracker.frameCounter));
    }

    /// <summary>
    /// After the base class handles the new ground, the goal is recomputed against the new frames,
    /// and the episode's initial goal has its frame integrity check disarmed for this frame.
    /// </summary>
    public override void OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(InertialReferenceFrame apparentGravityFrame) {
        base.OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(apparentGravityFrame);
        SetGoalDataFromRigPose();
        perBrainData.goalDataInitialForEphisode.DisarmFrameIntegrityCheck(stepTracker.frameCounter);
    }

    /// <summary>
    /// CalcHeadingFromPose_wld returns a world direction; the inverse rotation turns it back into
    /// the apparent gravity frame that this hook returns.
    /// </summary>
    public override Vector3 OnUpdateAgFrame_UpdateBaseFrameForward_ag_2_1(Quaternion apparentGravUp2gravUp_wld, Vector3 baseFrameFwd_ag) {

        Vector3 h = CalcHeadingFromPose_wld(apparentGravUp2gravUp_wld);

        Vector3 h2 = Quaternion.Inverse(apparentGravUp2gravUp_wld) * h;

        return h2;
    }

    /// <summary>
    /// Requested speed, velocity heading and turn rate are not used: the initial goal keeps only
    /// the facing, with a forward velocity heading and zero speed and turn rate.
    /// </summary>
    public override void OnCalcNewStartConditions_SetBaseFrameAndInitialBaseFrame(float av, float deltaHeading_deg, Vector3 desiredFacingHeading_wld
        , Vector3 desiredVelHeading_BaseFrm, float desiredGroundSpeed) {
        perBrainData.SetGoalDataInitialForEphisode(desiredFacingHeading_wld, Vector3.forward, 0, 0, stepTracker.frameCounter);
    }

    /// <summary>
    /// Speed and turn rate are always zero; only the facing comes from the pose. Example: a torso
    /// tilted 60 degrees from up gives |dot| = 0.5, below cos 30 ≈ 0.866, so the torso-up direction
    /// flattened onto the horizontal becomes the heading.
    /// </summary>
    protected virtual void SetGoalDataFromRigPose() {

        var goalAsIfStandingUp_wld = sharedData.bugController.GetBodyTorsoUp();
        var bodyForwardAsBuilt_wld = sharedData.bugController.GetBodyForward_wld();
        float desiredGroundSpeed = 0;
        Vector3 desiredVelDirection_BaseFrm = Vector3.forward;
        Vector3 desiredHeading = BaseFrameFinder.CalcHeading_Wld(
                Quaternion.Inverse(perBrainData.baseFrm.GetApparentGravity2WldGravRot(stepTracker.frameCounter)),
                goalAsIfStandingUp_wld, bodyForwardAsBuilt_wld);

        perBrainData.goalData.SetGoalData(desiredHeading, desiredVelDirection_BaseFrm, desiredGroundSpeed, 0, stepTracker.frameCounter);
    }

    protected virtual Vector3 CalcHeadingFromPose_wld(Quaternion ag2wld_wld) {
        var goalAsIfStandingUp_wld = sharedData.bugController.GetBodyTorsoUp();
        var bodyForwardAsBuilt_wld = sharedData.bugController.GetBodyForward_wld();

        Vector3 ret = BaseFrameFinder.CalcHeading_Wld(
               Quaternion.Inverse(ag2wld_wld),
               goalAsIfStandingUp_wld,
               bodyForwardAsBuilt_wld);

        return ret;
    }

    public override bool IsCompleted() {

        return this.perBrainData.observationCollector.GetIsStandingCalculator().GetIsStanding(stepTracker.frameCounter);
    }

}
