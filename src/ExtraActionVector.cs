/*
 * Defines extra action channels that read their own slots from an agent's action vector. Each
 * subclass sets its width in numVectors and, in ConsumeAction, reads that many floats starting at
 * idxInActionVector and records the frame. ApplyAction then acts on the stored values. The factory
 * picks the subclass from ActionType and passes extraData, which the force and torque channels
 * parse as a scale. Force and torque push the first torso part's rigidbody, converting directions
 * from the brain's base frame to world.
 */
using System;
using UnityEngine;

public abstract class ExtraActionVector {

    public enum ActionType {
        UNDEFINED               = 0,
        magicCOMForce           = 1,
        magicCOMTorque          = 2,
        jumpAirbourneIndicator  = 3,
        cycleNormalizedTime     = 4,
        cycleNormalizedTime2D   = 5
    }

    /// <summary>
    /// Start of this channel's slots; it must be set before ConsumeAction, and idxInActionVector +
    /// numVectors - 1 must be a valid index.
    /// </summary>
    public int                      idxInActionVector;

    public abstract void ConsumeAction(float[] vectorAction, int frm);
    public abstract void ApplyAction(int frm);

    /// <summary>
    /// UNDEFINED and any unlisted value return null. For force and torque, extraData must parse as
    /// a float, or float.Parse throws.
    /// </summary>
    public static ExtraActionVector CreateExtraActionVectorFactory(BugCrawlerAgentSharedReferences sd, BugCrawlerAgentPerBrainData pbd,
        LifecycleTracker st, string extraData, ActionType type) {
        if (type == ActionType.magicCOMForce) {
            return new ExtraActionVector_MagicCOMForce(sd, pbd, st, extraData);
        }
        if (type == ActionType.magicCOMTorque) {
            return new ExtraActionVector_MagicCOMTorque(sd, pbd, st, extraData);
        }
        if (type == ActionType.jumpAirbourneIndicator) {
            return new ExtraActionVector_JumpAirbourneIndicator(extraData);
        }
        if (type == ActionType.cycleNormalizedTime) {
            return new ExtraActionVector_CycleNormalizedTime(extraData);
        }
        if (type == ActionType.cycleNormalizedTime2D) {
            return new ExtraActionVector_CycleNormalizedTime2D(extraData);
        }

        return null;
    }
    #region CLASS_PROPERTIES
    public int numVectors { get; protected set; }
    #endregion
}

public class ExtraActionVector_JumpAirbourneIndicator : ExtraActionVector {
    private float _cachedNNOutput;

    public float jumpAirbourneIndicator;
    public int frameStamp;

    public ExtraActionVector_JumpAirbourneIndicator(string extraData) {
        // Reads one slot; extraData is ignored.
        numVectors = 1;
    }

    public override void ConsumeAction(float[] vectorAction, int frm) {
        jumpAirbourneIndicator = vectorAction[idxInActionVector];
        frameStamp = frm;
    }

    /// <summary>
    /// Applies nothing; the value is only exposed through the public field.
    /// </summary>
    public override void ApplyAction(int frm) {
    }
}

public class ExtraActionVector_CycleNormalizedTime : ExtraActionVector {
    private float _cachedNNOutput;

    public float cycleNormalizedTime;
    public int frameStamp;

    public ExtraActionVector_CycleNormalizedTime(string extraData) {
        numVectors = 1;
    }

    public override void ConsumeAction(float[] vectorAction, int frm) {
        cycleNormalizedTime = vectorAction[idxInActionVector];
        frameStamp = frm;

    }

    public override void ApplyAction(int frm) {
    }

}

public class ExtraActionVector_CycleNormalizedTime2D : ExtraActionVector {
    private float _cachedNNOutput;

    private Vector2 cycleNormalizedTime;
    public int frameStamp;

    public ExtraActionVector_CycleNormalizedTime2D(string extraData) {
        numVectors = 2;
    }

    public override void ConsumeAction(float[] vectorAction, int frm) {
        cycleNormalizedTime = new Vector2(vectorAction[idxInActionVector], vectorAction[idxInActionVector + 1]);
        // Only the direction is kept; the pair's magnitude is discarded.
        cycleNormalizedTime.Normalize();
        frameStamp = frm;
    }

    public float GetCycleNormalizedTime01() {
        // Atan2 gives -π..π, which maps to 0..1: (1,0) gives 0.5, (0,-1) gives 0.25 and (-1,0)
        // gives 1.0. A zero pair stays zero after Normalize and gives 0.5.
        float angle = Mathf.Atan2(cycleNormalizedTime.y, cycleNormalizedTime.x);
        float v = angle/(Mathf.PI*2.0f) + 0.5f;

        return v;
    }

    public override void ApplyAction(int frm) {
    }

}

public class ExtraActionVector_MagicCOMForce : ExtraActionVector {
    private Vector3 _cachedNNOutput;

    BugCrawlerAgentSharedReferences data;
    BugCrawlerAgentPerBrainData brainData;
    LifecycleTracker stepTracker;

    Rigidbody hipsRb;
    float forceScale;

    private Vector3 forceUsed;
    int frameCachedNNOutput;

    public ExtraActionVector_MagicCOMForce(BugCrawlerAgentSharedReferences sd, BugCrawlerAgentPerBrainData pbd, LifecycleTracker st, string extraData) {
        data = sd;
        brainData = pbd;
        stepTracker = st;
        numVectors = 3;


        // Forces go to the first torso part's rigidbody, so at least one torso part must exist at
        // construction.
        hipsRb = data.bugController.torsoBodyParts[0].myRigidbody;
        forceScale = float.Parse(extraData);
    }

    public void SetForceScale(float fs) {
        forceScale = fs;
    }

    public override void ConsumeAction(float[] vectorAction, int frm) {
        frameCachedNNOutput = frm;
        _cachedNNOutput = new Vector3(vectorAction[idxInActionVector + 0], vectorAction[idxInActionVector + 1], vectorAction[idxInActionVector + 2]);
    }

    public override void ApplyAction(int frm) {
        // Force is applied only while touchingGroundEffector is set; otherwise forceUsed is zeroed
        // so GetUsedForce01 reports 0.
        if (data.referenceModelCompare.touchingGroundEffector) {
            Vector3 comLocalVector = _cachedNNOutput * forceScale;

            // Transform down action to base frame?


            Quaternion base_q = brainData.baseFrm.GetBaseFrame2WldRot(stepTracker.frameCounter);
            Vector3 wldComVector = base_q * comLocalVector;

            // The scaled output is treated as a base-frame direction and converted to world space
            // for the current frame.
            Vector3 cx = brainData.baseFrm.TrnsBaseFrmDir2WldDir(comLocalVector, stepTracker.frameCounter);

            hipsRb.AddForce(cx);
            forceUsed = cx;
        } else {
            forceUsed = Vector3.zero;
        }

    }

    public float GetUsedForce01() {
        // Applied force relative to the scale, e.g. an output of (0.6,0,0.8) has magnitude 1, so
        // the ratio is 1.0.
        return forceUsed.magnitude / forceScale;
    }
}

public class ExtraActionVector_MagicCOMTorque : ExtraActionVector {
    private Vector3 _cachedNNOutput;

    BugCrawlerAgentSharedReferences data;
    BugCrawlerAgentPerBrainData brainData;
    LifecycleTracker stepTracker;

    Rigidbody hipsRb;
    float torqueScale;


    private Vector3 torqueUsed;
    int frameCachedNNOutput;

    public ExtraActionVector_MagicCOMTorque(BugCrawlerAgentSharedReferences sd, BugCrawlerAgentPerBrainData pbd, LifecycleTracker st, string extraData) {
        data = sd;
        brainData = pbd;
        stepTracker = st;
        numVectors = 3;


        hipsRb = data.bugController.torsoBodyParts[0].myRigidbody;
        torqueScale = float.Parse(extraData);
    }

    public override void ConsumeAction(float[] vectorAction, int frm) {
        frameCachedNNOutput = frm;
        // Cleared here so an action that is consumed but not yet applied reports zero usage.
        torqueUsed = Vector3.zero;
        _cachedNNOutput = new Vector3(vectorAction[idxInActionVector + 0], vectorAction[idxInActionVector + 1], vectorAction[idxInActionVector + 2]);
    }
    public override void ApplyAction(int frm) {
        // Unlike the force channel, torque is applied regardless of ground contact.
        Vector3 comLocalVector = _cachedNNOutput * torqueScale;

        // Transform down action to base frame?
        Quaternion base_q = brainData.baseFrm.GetBaseFrame2WldRot(stepTracker.frameCounter);
        Vector3 wldComVector = base_q * comLocalVector;

        Vector3 cx = brainData.baseFrm.TrnsBaseFrmDir2WldDir(comLocalVector, stepTracker.frameCounter);

        torqueUsed = cx;
        hipsRb.AddTorque(cx);
    }

    public void SetTorqueScale(float fs) {
        torqueScale = fs;
    }

    public float GetUsedForce01() {
        // Same ratio as the force channel, computed for torque.
        return torqueUsed.magnitude / torqueScale;
    }
}
