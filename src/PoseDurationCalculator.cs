/*
 * Keeps the last 50 snapshots of each effector's rotation and distance from the pelvis pivot, and
 * scores how closely the newest snapshot matches older ones. GrabPose records at most one snapshot
 * per frame number, recycling the oldest array. CalcHowLongWeHaveBeenHoldingPose compares snapshot
 * 0 with snapshots 2, 6, 12, 23 and 49 back, weights each effector by a mask and caches the five
 * results per frame. Scores are exp of expConst times the summed squared error, so identical poses
 * score 1.
 */
using CircularBuffer;
using UnityEngine;

public class PoseDurationCalculator
{
    public struct LimbPosePelvisFrame
    {
        public Quaternion rot;
        public float dist;
    }

    float expConst;
    float maxExpectedDist;

    /// <summary>
    /// Index 0 is the newest entry. _InitData keeps both buffers full, so indexes up to 49 are
    /// always valid, and a stamp of -1 marks a slot never filled.
    /// </summary>
    CircularBuffer<LimbPosePelvisFrame[]> poseHistory = new CircularBuffer<LimbPosePelvisFrame[]>(50);
    float[] poseMask;
    CircularBuffer<int> frameStamps = new CircularBuffer<int>(50);
    float[] howLongHaveWeHeldPose01;

    int numEffectors;
    
    BugCrawlerAgent db_agent;

    int frameStampCalcedHowLong = -1;

    public PoseDurationCalculator(int numEffectors, float expConst, float maxExpectedModelDim, BugCrawlerAgent dbAgent)
    {
        
        poseMask = new float[numEffectors];
        for (int i = 0; i < poseMask.Length; i++)
        {
            poseMask[i] = 1f;
        }
        this.expConst = expConst;
        this.maxExpectedDist = maxExpectedModelDim;
        poseHistory = new CircularBuffer<LimbPosePelvisFrame[]>(50);
        frameStamps = new CircularBuffer<int>(50);
        // Five entries, one for each comparison in CalcHowLongWeHaveBeenHoldingPose.
        howLongHaveWeHeldPose01 = new float[5];
        this.numEffectors = numEffectors;
        _InitData();

        this.db_agent = dbAgent;
    }

    void _InitData()
    {
        for (int i = 0; i < poseHistory.Capacity; i++)
        {
            poseHistory.PushFront(new LimbPosePelvisFrame[numEffectors]);
            frameStamps.PushFront(-1);
        }

        for (int i = 0; i < howLongHaveWeHeldPose01.Length; i++)
        {
            howLongHaveWeHeldPose01[i] = 0f;
        }
    }

    /// <summary>
    /// The input arrays need at least numEffectors entries, and a second call with the same frame
    /// is ignored. The oldest array is overwritten and moved to the front, so no new array is made
    /// per call.
    /// </summary>
    public void GrabPose(int frm, Quaternion[] effectorPositionsPelvisFrm, float[] distFromPelvisPivot)
    {
        if (frameStamps[0] == frm)
        {
            return;
        }
        
        LimbPosePelvisFrame[] pose = poseHistory[poseHistory.Capacity - 1];
        for (int i = 0; i < pose.Length; i++)
        {
            pose[i].rot = effectorPositionsPelvisFrm[i];
            pose[i].dist = distFromPelvisPivot[i];
        }

        poseHistory.PushFront(pose);
        frameStamps.PushFront(frm);
    }
   
    /// <summary>
    /// _InitData refills the buffers so that the fixed indexes read in
    /// CalcHowLongWeHaveBeenHoldingPose stay valid.
    /// </summary>
    public void Clear()
    {
        poseHistory.Clear();
        frameStamps.Clear();
        _InitData();
    }

    /// <summary>
    /// Offsets count stored snapshots, not frames, so they equal frame gaps only if GrabPose runs
    /// every frame. The same array is returned each time, so callers see later updates.
    /// </summary>
    public float[] CalcHowLongWeHaveBeenHoldingPose(RewardPoseMask poseMaskk, MultiBodyBodyPartMass[] effectors, int frm)
    {
        if (frameStampCalcedHowLong == frm)
        {
            return (howLongHaveWeHeldPose01);
        }

        frameStampCalcedHowLong = frm;

        for (int i = 0; i < poseMask.Length; i++)
        {
            // A null mask weights every effector 1; otherwise each weight comes from the mask at
            // that effector's idxInBodyPartList.
            if (poseMaskk == null)
            {
                poseMask[i] = 1;
                continue;
            }
                
            Debug.Assert(poseMaskk != null);
            Debug.Assert(effectors[i].idxInBodyPartList < poseMaskk.limbs.Length, "Mask idx too high" + effectors[i].idxInBodyPartList +   poseMaskk.limbs.Length);
            poseMask[i] = poseMaskk.limbs[effectors[i].idxInBodyPartList].maskWeight;
        }
        
        howLongHaveWeHeldPose01[0] = _ComparePose(poseMask, poseHistory[0], poseHistory[2], frm, frameStamps[2], 2);
        howLongHaveWeHeldPose01[1] = _ComparePose(poseMask, poseHistory[0], poseHistory[6], frm, frameStamps[6], 6);
        howLongHaveWeHeldPose01[2] = _ComparePose(poseMask, poseHistory[0], poseHistory[12], frm, frameStamps[12], 12);
        howLongHaveWeHeldPose01[3] = _ComparePose(poseMask, poseHistory[0], poseHistory[23], frm, frameStamps[23], 23);
        howLongHaveWeHeldPose01[4] = _ComparePose(poseMask, poseHistory[0], poseHistory[49], frm, frameStamps[49], 49);
        
        return (howLongHaveWeHeldPose01);
    }

    /// <summary>
    /// Returns the scores last computed by CalcHowLongWeHaveBeenHoldingPose without recomputing
    /// them.
    /// </summary>
    public float[] GetPoseDurationObs(int frm)
    {
        return (howLongHaveWeHeldPose01);
    }
    
    public float _ComparePose(float[] poseMask, LimbPosePelvisFrame[] pose, LimbPosePelvisFrame[] prevPose, int frm, int prevFrm, int expectedDelta)
    {
        // A slot never filled scores 1, as if the pose had been held.
        if (prevFrm == -1)
        {
            return 1;
        }

        // Each effector adds its rotation angle in radians, squared, plus its distance change
        // scaled by 1.5 / maxExpectedDist, squared, both times its mask weight. Example: one
        // effector turned 0.1 rad at the same distance, with weight 1 and expConst -10, gives
        // exp(-10 * 0.01) ≈ 0.905.
        float sum_sqErrorRot = 0;
        float sum_sqErrorPelvis = 0;
        
        for (int i = 0; i < pose.Length; i++)
        {
            float mwt = poseMask[i];
            float dotProd =  Quaternion.Angle(pose[i].rot, prevPose[i].rot) * Mathf.Deg2Rad ;
            sum_sqErrorRot += dotProd * dotProd * mwt;

            float distDif = (Mathf.Abs(pose[i].dist - prevPose[i].dist) * 1.5f)/maxExpectedDist;
            sum_sqErrorPelvis += distDif * distDif * mwt;
        }

        // Zero difference gives e^0 = 1. With negative expConst the result falls toward 0 as the
        // difference grows, toward e^(-∞)... so check the sign convention of expConst before
        // using it as a 0..1 value.
        float attempt = Mathf.Exp(expConst *  (sum_sqErrorRot + sum_sqErrorPelvis));

        return (attempt);            
    }
}
