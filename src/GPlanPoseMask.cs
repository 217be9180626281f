/*
 * Asset pairing a plan name with per-limb masks. The uses flag marks limbs a plan drives, and the
 * non-serialized target rotation holds runtime values for the mixer.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "PoseMask", menuName = "MLAgents/PoseMask", order = 2)]
public class GPlanPoseMask : ScriptableObject
{
    
    [System.Serializable] 
    public class LimbMask
    {
        public string name;
        public bool uses;
        [System.NonSerialized]
        public Quaternion tempTargetRotation_local;
        public void SetMaskAndTargetRot(bool maskVal, Quaternion targetRot)
        {
            this.uses = maskVal;
            this.tempTargetRotation_local = targetRot;
        }
    }
    public string planName;
    public LimbMask[] mask;
    

}
