/*
 * Bundles a physics rig, root-motion curves and an animation clip so ApplySettings can push them
 * onto the ReferenceAnimatorSampler, DoAnimation and legacy Animation components on the same
 * GameObject.
 */
using System;


using UnityEngine;

[Serializable]
public class ReferenceRigAllInOneSettings
{
    public MapMultiBodyBaseToRefModel physicsRig;
    public RootMotionAnimationCurvesScriptableObject rootMotionCurves;
    public AnimationClip animationClip;
}



public class ReferenceRigAllInOneSettingsComponent : MonoBehaviour
{
    public ReferenceRigAllInOneSettings settings;
    public void Awake()
    {
        ReferenceAnimatorSampler refAnimSamp = this.GetComponent<ReferenceAnimatorSampler>();
        DoAnimation doAnimation = this.GetComponent<DoAnimation>();
        Animation animComp = GetComponent<Animation>();
    }
    [ContextMenu("Apply Settings")]
    public void ApplySettings()
    {
        ReferenceAnimatorSampler refAnimSamp = this.GetComponent<ReferenceAnimatorSampler>();
        Animation animComp = GetComponent<Animation>();
        DoAnimation doAnimation = this.GetComponent<DoAnimation>();
        // All three components must be present; the Animation component ends with the settings
        // clip as its only clip and its default.
        refAnimSamp.physicsModel = settings.physicsRig;
        doAnimation.rootMotionCurves = settings.rootMotionCurves;
        // Removes one registered clip each time; this stops only once the clip count reaches zero.
        while (animComp.GetClipCount() > 0)
        {
            // Breaks right after removing because the clip collection has just changed, so each
            // pass starts a fresh enumeration.
            foreach (AnimationState state in animComp) { animComp.RemoveClip(state.clip); break; }
        }

        animComp.clip = settings.animationClip;
        animComp.AddClip(settings.animationClip, settings.animationClip.name);
    }
}
