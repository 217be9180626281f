/*
 * Poses through an Animator by playing the clip currently on layer 0 at a chosen normalized time
 * and forcing an immediate update. GetClip stores the clip it reads so that GetDuration, which
 * receives no sampler, can return its length; GetDuration therefore needs a prior GetClip call.
 */
using System.IO.Compression;

using UnityEngine;

public class UnityAnimation_Animator : UnityAnimation {

    public UnityAnimation_Animator() {
        Debug.LogError("TODO doesn't handle that animation clip is longer than the part that we will sample.");
    }

    // The clip last read by GetClip, so that GetDuration (which gets no sampler) can read its length.
    private AnimationClip lastClip;

    public AnimationClip GetClip(ReferenceAnimatorSampler referenceSampler) {
        // Takes the first clip-info entry of layer 0, so the clip must already be playing on that
        // layer.
        return lastClip = referenceSampler.GetComponent<Animator>().GetCurrentAnimatorClipInfo(0)[0].clip;
    }

    public void PoseModel(ReferenceAnimatorSampler referenceSampler, float tRemapped, float rawWorldTime, int numCyclesElapsed) {
        
        var anim = referenceSampler.GetComponent<Animator>();

        var clip = GetClip(referenceSampler);
        var normalizedTime = tRemapped / clip.length;

        var dt = Time.fixedDeltaTime;
        // Starting one fixed step early and updating by that step lands on the target time while
        // still letting the Animator advance a frame. For a 2 s clip at tRemapped 1 with a 0.02 s
        // step, play starts at 0.49 and the update reaches 0.5.
        anim.Play(clip.name, 0, normalizedTime - dt / clip.length);
        anim.Update(dt);
    }

    public void PoseModelNormalizedTime(ReferenceAnimatorSampler referenceSampler, float normalizedTime) {
        var anim = referenceSampler.GetComponent<Animator>();
        anim.Play(GetClip(referenceSampler).name, 0, normalizedTime);
        // A zero-length update applies the pose at the requested time without advancing it.
        anim.Update(0);
    }

    public float GetDuration() {
        return lastClip.length;
    }

    public float GetStartTime() {
        return 0;
    }
}
