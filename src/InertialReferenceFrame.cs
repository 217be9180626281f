/*
 * Picks a ground to stand on each step and exposes a base frame built from it, plus conversions
 * between world space and that frame. UpdateApparentGravityFrameAndBaseFrame or
 * FindBestGroundForCalcNewGround has GroundColliderManager fill bestGround and
 * projectilePredicionGroundData through out parameters, then stamps frameFoundPivot with the step
 * number. Most getters then just read bestGround.dynamicsData, so they dereference null if called
 * before a search or after Reset. Many of them ignore their frm argument; IsValid(frm) is the
 * check that the data belongs to the current step. A separate set of world-space goal values is
 * stored by SetCachedPrevFrameGoalsInWldSpace and read back by
 * FlushCachedPrevFrameGoalsInWldSpace, with its own stamp.
 */
using UnityEngine;

public class InertialReferenceFrame
{
    //Cached every frame. Which frame did we pivot off? -2 means havent; Otherwise uses FixedUpdate stamp
    int frameFoundPivot; 
    GroundColliderManager groundColliderManager;

    //Us
    GroundColliderManager.RigidBodyGroundData bestGround;
    /// <summary>
    /// Written only as the second out argument of CalcAllPossibleGroundsAndPickBest, so it is
    /// replaced on every search.
    /// </summary>
    GroundColliderManager.CalcedGroundDynamicsData projectilePredicionGroundData;
    /// <summary>
    /// Centre-of-mass velocity with the ground's velocity removed, kept in world axes. Only
    /// UpdateApparentGravityFrameAndBaseFrame sets it.
    /// </summary>
    Vector3 comVelocityGrndRel_wld;

    /// <summary>
    /// Step stamp for the cached goal values below. It uses -2 for "nothing cached" and is set back
    /// to -2 by Reset, by Flush and at the end of each frame update.
    /// </summary>
    int frmStampSetCachedValues;
    Vector3 WLD_desiredVeloHeading_wld;
    float WLD_desiredSpeed_wld;
    Vector3 WLD_turningAngVelo_wld;

    public void Init(MultiBodyBodyPartMass hips, System.Collections.Generic.List<MultiBodyBodyPartMass> effectorsWeMeasureHeightFor, ObservationsDataSO.ObservationData modelDims, float minDimsHips)
    {
        // Each Init builds a new manager, so any grounds gathered before Init are dropped.
        groundColliderManager = new GroundColliderManager();
        groundColliderManager.Init(hips, effectorsWeMeasureHeightFor, modelDims, minDimsHips);
        frameFoundPivot = -2;
        bestGround = null;
    }

    public string DumpBestGroundLog()
    {
        return "Not implemented";
    }

    public int GetFrameStampWasSet()
    {
        return frameFoundPivot;
    }

    public Vector3 GetJerk_BaseFrm(int frm)
    {
        // Rotates the world-space ground jerk into base-frame axes, using the same combined
        // rotation (apparent-gravity-to-gravity times base-frame rotation) as the other base-frame
        // conversions.
        return TransformUtils.InverseTransformDirectionWld2Local(bestGround.dynamicsData.apparentGravUp2gravUp_wld * bestGround.dynamicsData.baseFrameRot_ag, bestGround.dynamicsData.groundJerk_wld);
    }

    public ProjectileCapsulePredictor GetCapsulePredictor()
    {
        return groundColliderManager.GetCapsulePredictor();
    }

    public Vector3 TrnsVel_Grnd2Wld(Vector3 veloWld, int frm)
    {
        // Subtracts the ground's world velocity, which gives the velocity relative to the ground
        // in world axes. For example, world (3,0,0) with ground (1,0,0) gives (2,0,0).
        // UpdateApparentGravityFrameAndBaseFrame uses this to fill comVelocityGrndRel_wld.
        return veloWld - bestGround.dynamicsData.groundVelocity_wld;
    }

    public Vector3 TrnsVel_Wld2Grnd(Vector3 veloGrndRel_wldFrm, int frm)
    {
        // Inverse of TrnsVel_Grnd2Wld: adding the ground velocity back turns (2,0,0) into (3,0,0)
        // again.
        return veloGrndRel_wldFrm + bestGround.dynamicsData.groundVelocity_wld;
    }

    public Vector3 GetGrndAcc_wld(int frm)
    {
        return bestGround.dynamicsData.groundAcceleration_wld;
    }

    public Vector3 GetGrndJerk_wld(int frm)
    {
        return bestGround.dynamicsData.groundJerk_wld;
    }

    public bool IsAirbourne(float halfCapsuleHeight, int frm)
    {
        //This will just use calced data
        if (GetMinEffectorHeightFromGround(frm) > halfCapsuleHeight)
        {
            return true;
        }
        return false;
    }

    public void CreateDumyBestGroundAndDynamicsData()
    {
        // Builds a placeholder best ground so that accessors and CopyTo have an object to work on
        // without a ground search having run.
        GroundColliderManager.CalcedGroundDynamicsData dyn = new GroundColliderManager.CalcedGroundDynamicsData(null, true);
        bestGround = new GroundColliderManager.RigidBodyGroundData(dyn);
    }

    /// <summary>
    /// bestGround is copied with CopyTo into the target's existing object, so targFrm.bestGround
    /// must already be non-null (for example from CreateDumyBestGroundAndDynamicsData). The other
    /// fields are plain assignments.
    /// </summary>
    internal static void CopyBaseFrame_DeepCopyBestGround(InertialReferenceFrame srcFrm, InertialReferenceFrame targFrm)
    {
        targFrm.frameFoundPivot = srcFrm.frameFoundPivot;
        targFrm.groundColliderManager = srcFrm.groundColliderManager;
        srcFrm.bestGround.CopyTo(targFrm.bestGround);
        targFrm.projectilePredicionGroundData = srcFrm.projectilePredicionGroundData;
        targFrm.comVelocityGrndRel_wld = srcFrm.comVelocityGrndRel_wld;
        targFrm.frmStampSetCachedValues = srcFrm.frmStampSetCachedValues;
        targFrm.WLD_desiredSpeed_wld = srcFrm.WLD_desiredSpeed_wld;
        targFrm.WLD_desiredVeloHeading_wld = srcFrm.WLD_desiredVeloHeading_wld;
        targFrm.WLD_turningAngVelo_wld = srcFrm.WLD_turningAngVelo_wld;
    }

    public float GetMinEffectorHeightFromGround(int frm)
    {
        // Starting at float.MaxValue makes an empty effector list report "infinitely high", so
        // Mathf.Min picks any real height.
        float minH = float.MaxValue;
        var grounds = GetAllEffectorGrounds(frm);
        foreach (var g in grounds)
        {
            minH = Mathf.Min(g.HeightAboveGround, minH);
        }
        return minH;
    }

    public Vector3 TrnsWldPoint2BaseFrmPoint(Vector3 point_wld, int frm)
    {
        // Uses pivot_wld as the origin and the combined base-frame rotation as the axes.
        // TrnsBaseFrmPoint2WldPnt undoes this.
        return TransformUtils.InverseTransformPointWld2Local(bestGround.pivot_wld, bestGround.dynamicsData.apparentGravUp2gravUp_wld * bestGround.dynamicsData.baseFrameRot_ag, point_wld);
    }

    public Vector3 TrnsWldDir2BaseFrmDir(Vector3 dir_wld, int frm)
    {
        return TransformUtils.InverseTransformDirectionWld2Local(bestGround.dynamicsData.apparentGravUp2gravUp_wld * bestGround.dynamicsData.baseFrameRot_ag, dir_wld);
    }

    public Vector3 TrnsBaseFrmDir2WldDir(Vector3 dir_baseFrm, int frm)
    {
        return TransformUtils.TransformDirection(bestGround.dynamicsData.apparentGravUp2gravUp_wld * bestGround.dynamicsData.baseFrameRot_ag, dir_baseFrm);
    }


    public Quaternion TrnsWldRot2BaseFrmRot(Quaternion rot_wld, int frm)
    {
        // Expresses a world rotation relative to the base frame's orientation.
        return TransformUtils.Get_A_RotIn_B_Frm(rot_wld, bestGround.dynamicsData.apparentGravUp2gravUp_wld * bestGround.dynamicsData.baseFrameRot_ag);
    }

    public Vector3 TrnsBaseFrmPoint2WldPnt(Vector3 point_baseFrm, int frm)
    {
        return TransformUtils.TransformPointLocal2Wld(bestGround.pivot_wld, bestGround.dynamicsData.apparentGravUp2gravUp_wld * bestGround.dynamicsData.baseFrameRot_ag, point_baseFrm);
    }

    public Vector3 GetApparentGravityDirectionWld(int frm)
    {
        return bestGround.dynamicsData.groundApparentGravityDir_wld;
    }

    public Vector3 GetApparentGravityUpWld(int frm)
    {
        // Up is the negation of the apparent gravity direction, so a direction of (0,-1,0) gives
        // (0,1,0).
        return -bestGround.dynamicsData.groundApparentGravityDir_wld;
    }

    public float GetApparentGravityStrength(int frm)
    {
        return bestGround.dynamicsData.groundApparentGravityStrength;
    }

    public Quaternion GetApparentGravity2WldGravRot(int frm)
    {
        return bestGround.dynamicsData.apparentGravUp2gravUp_wld;
    }

    public Quaternion GetBaseFrameRot_ag(int frm)
    {
        return bestGround.dynamicsData.baseFrameRot_ag;
    }

    public Quaternion GetWld2BaseFrameRot(int frm)
    {
        // Inverse of GetBaseFrame2WldRot. It maps world orientations into base-frame orientations.
        return Quaternion.Inverse(bestGround.dynamicsData.apparentGravUp2gravUp_wld * bestGround.dynamicsData.baseFrameRot_ag);
    }

    public GroundColliderManager.EffectorGround GetEffectorGroundForBodyPart(MultiBodyBodyPartMass bp, int frm)
    {
        return groundColliderManager.GetEffectorGroundForBodyPart(bp, frm);
    }

    public GroundColliderManager.EffectorGround[] GetAllEffectorGrounds(int frm)
    {
        return groundColliderManager.GetAllEffectorGrounds(frm);
    }

    public Quaternion GetBaseFrame2WldRot(int frm)
    {
        return bestGround.dynamicsData.apparentGravUp2gravUp_wld * bestGround.dynamicsData.baseFrameRot_ag;
    }

    public Vector3 GetBaseFrameForward_Wld(int frm)
    {
        return bestGround.dynamicsData.baseFrameFwd_wld;
    }

    public Vector3 GetBaseFrameUp_Wld(int frm)
    {
        return bestGround.dynamicsData.baseFrameUp_wld;
    }

    public Vector3 GetCenterOfMassVelocityGrndRel_wldFrm(int frm)
    {
        return comVelocityGrndRel_wld;
    }

    public Transform GetBestGroundTransform(int frm)
    {
        return bestGround.dynamicsData.GetTransform();
    }

    public GroundColliderManager.CalcedGroundDynamicsData GetProjectilePredictionGroundData(int frm)
    {
        _ = projectilePredicionGroundData;
        return projectilePredicionGroundData;
    }

    public GroundColliderManager.RigidBodyGroundData DB_GetBestGround()
    {
        return bestGround;
    }

    public void Reset()
    {
        // After this, both IsValid overloads return false, and accessors that read bestGround fail
        // until a new ground search runs.
        bestGround = null;
        groundColliderManager.Clear();
        frameFoundPivot = -2;
        frmStampSetCachedValues = -2;
    }

    public bool IsValid()
    {
        return bestGround != null;
    }

    //Only returns true if we calced data this frame
    public bool IsValid(int frm)
    {
        // A ground found on an earlier step fails this check even though bestGround is still set.
        return bestGround != null && frameFoundPivot == frm;
    }

    public void OnDrawGizmos(bool detailed)
    {
        if (detailed)
        {
            // The manager's gizmos use a smaller scale (0.25) than the best ground's (1.0).
            groundColliderManager.DoDrawGizmos(0.25f);
        }

        //Draw best inertial frame's hit normal and position
        if (bestGround != null)
        {
            bestGround.DoDrawGizmos(1.0f);
        }
    }

    public GroundColliderManager.RigidBodyGroundData FindBestGroundForCalcNewGround(
        IPerBrainCalcApparentGravity perDataBrainFuncs,
        Vector3 hipCenter_wld,
        float castDist,
        Vector3 centerOfMassVelo_wld,
        Vector3 centerOfMassAngVelo_wld,
        Vector3 torsoUp_wld,
        Vector3 torsoFwd_wld,
        LayerMask groundLayers,
        int frm
    )
    {
        // Passing null as the previous ground means the search runs without history. Unlike the
        // frame update, this does not compute comVelocityGrndRel_wld, does not call CalcBaseFrame,
        // and does not clear the cached goal stamp.
        groundColliderManager.CalcAllPossibleGroundsAndPickBest(null, perDataBrainFuncs,
            hipCenter_wld,
            castDist,
            centerOfMassVelo_wld,
            centerOfMassAngVelo_wld,
            torsoUp_wld,
            torsoFwd_wld,
            groundLayers,
            frm,
            out bestGround, out projectilePredicionGroundData
        );

        frameFoundPivot = frm;
        return bestGround;
    }

    /// <summary>
    /// The heart of this system. Calculates the our ground damped Apparent gravity orientation, and places our base frame inside it
    /// </summary>
    public void UpdateApparentGravityFrameAndBaseFrame(
        IPerBrainCalcApparentGravity perDataBrainFuncs, 
        Vector3 hipCenter_wld, 
        float castDist, 
        Vector3 centerOfMassVelo_wld, 
        Vector3 centerOfMassAngVelo_wld, 
        Vector3 torsoUp_wld,
        Vector3 torsoFwd_wld,
        LayerMask groundLayers,
        bool doIncrementBaseframeForward,
        string debugContextString,
        int frm
    )
    {
        // Keep the old reference, because the out argument below overwrites bestGround. Both the
        // search and CalcBaseFrame need the previous ground.
        var prev = bestGround;
        groundColliderManager.debugContextString = debugContextString;
        groundColliderManager.CalcAllPossibleGroundsAndPickBest(prev, perDataBrainFuncs,
            hipCenter_wld,
            castDist,
            centerOfMassVelo_wld,
            centerOfMassAngVelo_wld,
            torsoUp_wld,
            torsoFwd_wld,
            groundLayers,
            frm,
            out bestGround, out projectilePredicionGroundData
        );


        //Stamp done frame we done good
        frameFoundPivot = frm;

        //COM Velo in "grounded body frame"
        comVelocityGrndRel_wld = TrnsVel_Grnd2Wld(centerOfMassVelo_wld, frm);


        //Now that that apparent gravity stuff is done, we can move the basframe in it properly (to gut the world space velo and keep the base frame stable)
        Vector3 apparentGravityUpWld = GetApparentGravityUpWld(frm);
        // This must follow the search and the velocity step: it takes this frame object, the new
        // best ground, the up vector derived from that ground, and the previous ground.
        groundColliderManager.CalcBaseFrame(this, apparentGravityUpWld, bestGround, prev, doIncrementBaseframeForward, perDataBrainFuncs, frm);

        //clear cache ready for next step
        frmStampSetCachedValues = -2;
    }

    public Vector3 GetBaseFramePivot_wld(int frmCnt)
    {
        return bestGround.pivot_wld;
    }

    public void SetCachedPrevFrameGoalsInWldSpace(Vector3 WLD_desiredVeloHeading_wld, float WLD_desiredSpeed_wld, Vector3 WLD_turningAngVelo_wld, int frm)
    {
        // The stamp records which step these goals belong to.
        this.frmStampSetCachedValues = frm;
        this.WLD_desiredVeloHeading_wld = WLD_desiredVeloHeading_wld;
        this.WLD_desiredSpeed_wld = WLD_desiredSpeed_wld;
        this.WLD_turningAngVelo_wld = WLD_turningAngVelo_wld;
    }

    public void FlushCachedPrevFrameGoalsInWldSpace(out Vector3 WLD_desiredVeloHeading_wld, out float WLD_desiredSpeed_wld, out Vector3 WLD_turningAngVelo_wld, int frm)
    {
        // Clears the stamp and returns the stored values whether or not Set was called since the
        // last flush. The frm argument is not read.
        this.frmStampSetCachedValues = -2;
        WLD_desiredVeloHeading_wld = this.WLD_desiredVeloHeading_wld;
        WLD_desiredSpeed_wld = this.WLD_desiredSpeed_wld;
        WLD_turningAngVelo_wld = this.WLD_turningAngVelo_wld;
    }
}
