/*
 * Decides once per call to `CalcIsStanding` whether the two-footed body is upright. It does this
 * in the brain's base frame using foot and centre-of-mass positions, height above ground, spin and
 * tilt. The leg-extension and foot-line ratios are cached, and the getters return the values from
 * the last calculation whatever `frm` they receive. The `db_` fields keep the same points for
 * `DoDrawGizmos` to draw.
 */
using System.Linq;
using UnityEngine;

public class IsStandingCalculator
{
    float _cachedDistOverFootbox01;
    float _cachedLegExtension01;
    bool isStanding = false;
    int frameCalcedIsStanding = 0;

    BugCrawlerAgentPerBrainData db_perBrainData;

    Vector3 db_footCentroid_baseFrm;
    Vector3 db_com_baseFrm;
    Vector3 db_l_baseFrm;
    Vector3 db_r_baseFrm;

    public IsStandingCalculator(BugCrawlerAgentPerBrainData pbd)
    {
        db_perBrainData = pbd;
    }


    public bool GetIsStanding(int frm)
    {
        return isStanding;
    }

    public float GetDistOverFootBox(int frm)
    {
        return _cachedDistOverFootbox01;
    }

    public float GetLegExtension(int frm)
    {
        return _cachedLegExtension01;
    }

    public bool CalcIsStanding(BugCrawlerAgentPerBrainData perBrainData, BugCrawlerAgentSharedReferences data, LifecycleTracker stepTracker)
    {
        int frm = stepTracker.frameCounter;

        MapMultiBodyBaseToRefModel refBd = data.referenceModelCompare;
        BugController bodyData = data.bugController;
        float fartherLegDistFromCom = 0;
        bool feetBelowOrAroundBody = true;
        bool desiredAccleratingRapidlyDistance = false;
        bool isSpinningTooFast = false;
        // `feet[0]` and `feet[1]` are treated as the only two feet; more feet are not considered.
        Vector3 com_wld = refBd.GetCenterOfMassPos_wldFrm(stepTracker.frameCounter);
        MultiBodyBodyPartMass footL = data.bugController.feet[0];
        MultiBodyBodyPartMass footR = data.bugController.feet[1];

        Vector3 footL_baseFrm = 
            perBrainData.baseFrm.TrnsWldPoint2BaseFrmPoint(footL.myFootRewardInfo.GetFootCenter_wld(), frm);
        Vector3 footR_baseFrm = 
            perBrainData.baseFrm.TrnsWldPoint2BaseFrmPoint(footR.myFootRewardInfo.GetFootCenter_wld(),frm);
        Vector3 com_baseFrm = perBrainData.baseFrm.TrnsWldPoint2BaseFrmPoint(com_wld,frm);

        float footLDist = Vector3.Distance(footL_baseFrm, com_baseFrm);
        float footRDist = Vector3.Distance(footR_baseFrm, com_baseFrm);

        fartherLegDistFromCom = Mathf.Max(footLDist, footRDist);

        float maxPossibleLegLen
            = perBrainData.brainConfig.observationsCollector.observationsData.data.maxLegLength;
        // Ratio of the farther foot's distance to the maximum leg length. For example, 0.8 / 1.0
        // gives 0.8, which passes the 0.75 threshold below.
        _cachedLegExtension01 = fartherLegDistFromCom / maxPossibleLegLen;

        Vector3 footCentroid_baseFrm = (footL_baseFrm + footR_baseFrm) * .5f;

        // A centre of mass below the midpoint of the feet in the base frame counts as not standing
        // and skips the tilt checks.
        if (com_baseFrm.y < footCentroid_baseFrm.y)
        {
            feetBelowOrAroundBody = false;
        }


        if(feetBelowOrAroundBody)
        {

            //quasi com precition citeria
            Vector3 footCom_baseFrm = com_baseFrm - footCentroid_baseFrm;
            Vector3 footCom_baseFrmNorm = footCom_baseFrm.normalized;

            float yAccell = perBrainData.baseFrm.GetApparentGravityStrength(frm);

            Vector3 grndAccelFrmTilt = InvertedPendulumCalculator.ComputeDesiredGroundAccelerationFromBodyTilt(yAccell, footCom_baseFrmNorm);
            // With an apparent gravity of 9.81, a tilt-derived ground acceleration above about
            // 12.26 is flagged as accelerating too hard.
            if (grndAccelFrmTilt.magnitude > yAccell * 1.25f)
            {
                desiredAccleratingRapidlyDistance = true;
            }

            Vector3 comGroundVelo_baseFrm = perBrainData.baseFrm.TrnsWldDir2BaseFrmDir(perBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(frm), frm);
            
            // A positive dot product means the body is already moving the way the tilt would push
            // it. A zero velocity normalizes to zero, which makes the dot product zero and skips
            // this check.
            if (Vector3.Dot(comGroundVelo_baseFrm.normalized, grndAccelFrmTilt.normalized) > 0)
            {
                float maxOModelSpeed = perBrainData.brainConfig.observationsCollector.observationsData.data.ObsMaxSpeed;

                // Moving faster than 85% of the observation speed limit while the tilt asks for
                // more than half of gravity is also flagged.
                if (comGroundVelo_baseFrm.magnitude > 0.85f * maxOModelSpeed 
                    && grndAccelFrmTilt.magnitude > 0.5f* yAccell)
                {
                    desiredAccleratingRapidlyDistance = true;
                }
            }
        }


        //recalc with y=0 the distance over footbox
        footL_baseFrm.y = 0;
        footR_baseFrm.y = 0;
        com_baseFrm.y = 0;
        _cachedDistOverFootbox01 = 0;
        // Flattens the points to the ground plane and measures how far the centre of mass lies
        // from the segment between the feet. The out value is overwritten on the next line by that
        // distance divided by the larger foot radius. For example, 0.05 / 0.1 gives 0.5, and
        // values below 1 pass.
        float distToLine = G_Utility.GetDistPointToLineSegment3D(footL_baseFrm, footR_baseFrm, com_baseFrm, out _cachedDistOverFootbox01);
        float footRadLeg = Mathf.Max(footL.myFootRewardInfo.GetFootRadius(), footR.myFootRewardInfo.GetFootRadius());
        _cachedDistOverFootbox01 = distToLine / footRadLeg;


        // The stored foot and centre-of-mass points are the flattened ones; the centroid keeps its
        // height.
        db_footCentroid_baseFrm = footCentroid_baseFrm;
        db_com_baseFrm = com_baseFrm;
        db_l_baseFrm = footL_baseFrm;
        db_r_baseFrm = footR_baseFrm;

        //VertHeightCheck;
        float heightLegs = perBrainData.baseFrm.GetMinEffectorHeightFromGround(frm);
        // Contact with a foot or toe counts as zero height, so the spin threshold uses the
        // grounded case.
        if(data.referenceModelCompare.touchingGroundFootOrToe)
        {
            heightLegs = 0;
        }
        float isStandingIfBodyAbove = perBrainData.brainConfig.observationsCollector.observationsData.data.capsuleHeightStand*.5f;
        // Maps height to 0..1 across the range from 0 to half the standing capsule height.
        float heightSigm = Mathf.Clamp01(Mathf.InverseLerp(0, isStandingIfBodyAbove, heightLegs));
        {
            Vector3 angVelo_baseFrm = perBrainData.baseFrm.TrnsWldDir2BaseFrmDir(data.referenceModelCompare.GetCenterOfMassAngularVelocity_wldFrm(frm), frm);
            angVelo_baseFrm.y = 0;
            float spinAmt = angVelo_baseFrm.magnitude;
            float slope = 1f;
            float fromStanding = 7.0f;
            float bias = -10f;

            // Only horizontal spin counts, since y is zeroed. The condition is `spin + 7 * height
            // - 10 >= 0`: at height 0 it needs a spin of at least 10, and at height 1 a spin of at
            // least 3.
            if (slope * spinAmt + fromStanding * heightSigm + bias >= 0)
            {
                isSpinningTooFast = true;
            }
            else
            {
                isSpinningTooFast = false;
            }

            if(isSpinningTooFast && heightSigm > .5f)
            {
                Debug.Log(frm + " feet not touching ground, is spinning too fast: " + isSpinningTooFast + " av=" + spinAmt + " h="+heightSigm);
            }
        }
        


        // Standing needs every condition at once: leg extension above 0.75, centre of mass within
        // one foot radius of the foot line, no contact above the legs, centre of mass not below
        // the feet, no excess spin and no rapid-acceleration flag.
        if (_cachedLegExtension01 > .75f && _cachedDistOverFootbox01 < 1 && !refBd.touchingGroundAboveLegs
            && feetBelowOrAroundBody
                && !isSpinningTooFast
                && !desiredAccleratingRapidlyDistance
                )
        {
            isStanding = true;
        }
        else
        {
            isStanding = false;
        }
        frameCalcedIsStanding = stepTracker.frameCounter;
        return isStanding;
    }

    /// <summary>
    /// Draws the points stored by the last `CalcIsStanding` call, mapped back to world space with
    /// the base frame at the given `frm`.
    /// </summary>
    public void DoDrawGizmos(BugCrawlerAgentPerBrainData perBrainData, int frm)
    {
        Gizmos.color = Color.magenta;
        Gizmos.DrawWireSphere(perBrainData.baseFrm.TrnsBaseFrmPoint2WldPnt(db_l_baseFrm, frm), .01f);
        Gizmos.DrawWireSphere(perBrainData.baseFrm.TrnsBaseFrmPoint2WldPnt(db_r_baseFrm, frm), .01f);
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(perBrainData.baseFrm.TrnsBaseFrmPoint2WldPnt(db_footCentroid_baseFrm, frm), .01f);

        Gizmos.color = DebugColors.orange;
        Gizmos.DrawWireSphere(perBrainData.baseFrm.TrnsBaseFrmPoint2WldPnt(db_com_baseFrm, frm), .01f);
        Gizmos.color = DebugColors.orangeTr;
        Gizmos.DrawLine(perBrainData.baseFrm.TrnsBaseFrmPoint2WldPnt(db_footCentroid_baseFrm, frm),
            perBrainData.baseFrm.TrnsBaseFrmPoint2WldPnt(db_com_baseFrm, frm));
    }
}
