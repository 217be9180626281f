/*
 * Enums naming the four limb chains and nine effectors of a full-body biped. The effectors run
 * from the body through shoulders and thighs to hands and feet.
 */
using System;
using UnityEngine;

namespace RootMotion.FinalIK
{
    /// <summary>
    /// Different body part chains.
    /// </summary>
    [Serializable]
    public enum FullBodyBipedChain
    {
        LeftArm,
        RightArm,
        LeftLeg,
        RightLeg
    }

    /// <summary>
    /// Different limbs.
    /// </summary>
    [Serializable]
    public enum FullBodyBipedEffector
    {
        Body,
        LeftShoulder,
        RightShoulder,
        LeftThigh,
        RightThigh,
        LeftHand,
        RightHand,
        LeftFoot,
        RightFoot
    }
}
