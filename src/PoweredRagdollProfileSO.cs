/*
 * Stores per-brain ragdoll drive settings as an asset: one shared articulated-body setting, plus
 * named sets of per-joint rotational and Z-translational strengths. Validate walks every joint in
 * every set and only logs a warning for zero rotational strength.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "BrainConfigPoweredRagdollProfile", menuName = "MLAgents/PoweredRagdollProfile", order = 2)]
public class PoweredRagdollProfileSO : ScriptableObject
{
    [System.Serializable]
    public class ArticulatedBodySettings
    {
        public string name;
        /// <summary>
        /// Keeps values that were saved under the old field name when assets are loaded.
        /// </summary>
        [UnityEngine.Serialization.FormerlySerializedAs("maxSpringStrength")]
        public float maxRotSpringStrength = 1000;
        public float maxTransZSpringStrength = 1000;
        public float springDamperFraction = 0.095f;

        internal float GetMaxRotJointForceLimit()
        {
            // The force limit is the spring strength times π. For example, the default 1000 gives
            // about 3141.6.
            return maxRotSpringStrength * Mathf.PI;
        }

        internal float GetMaxTransJointForceLimit()
        {
            // The force limit is ten times the Z spring strength. For example, the default 1000
            // gives 10000.
            return this.maxTransZSpringStrength * 10f;
        }
    }
    public ArticulatedBodySettings articulatedBodySettings;

    [System.Serializable]
    public class JointStrength
    {
        public string name;        
        [UnityEngine.Serialization.FormerlySerializedAs("strength")]
        public float strengthRot_01;
        public float strengthTransZ_01;
    }
    [System.Serializable]
    public class JointStrengthSet
    {
        public string name;
        public JointStrength[] jnts;
    }
    public JointStrengthSet[] jointSets;

    
    [Header("Drag Prefab Of PhysicsRig Here")]
    public MapMultiBodyBaseToRefModel COPY_ME_RIG;


    
    /// <summary>
    /// It only logs warnings and never changes data. Strengths of exactly zero are flagged once per
    /// joint entry.
    /// </summary>
    public void Validate(MapMultiBodyBaseToRefModel physRig)
    {
        foreach (var jset in jointSets)
        {
            foreach (var jnt in jset.jnts)
            {
                if(jnt.strengthRot_01 == 0)
                {
                    Debug.LogWarning("SpringStrength was zero, is this right? " + jnt.name);
                }
            }
        }
    }

    public void OnValidate()
    {
    }


}
