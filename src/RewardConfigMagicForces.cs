/*
 * Sets the caps for the magic centre-of-mass force and torque for a stage. ConfigureRewarder walks
 * the agent's current extra action vectors and gives magicComMaxforce to each MagicCOMForce vector
 * and magicComMaxTorque to each MagicCOMTorque vector.
 */
using UnityEngine;

/// <summary>
/// Reward Config holds a group of clips that are going to be sampled as reference motions
/// </summary>
public class RewardConfigMagicForces : MonoBehaviour
{   
    public float magicComMaxforce;
    public float magicComMaxTorque;

    /// <summary>
    /// Does work only when one of the caps is above zero and isLastCiriculmStage is true; it then
    /// visits each extra action proxy in bc by its action type.
    /// </summary>
    public void Validate(bool isLastCiriculmStage, BrainConfigurationSO bc)
	{
        //Important This must be the last Ciriculum Stage! Because the values are static 
        if (magicComMaxforce > 0 || magicComMaxTorque > 0)
        {
            if (isLastCiriculmStage)
            {
                for (int i = 0; i < bc.extraActionProxies.Length; i++)
                {
                    switch (bc.extraActionProxies[i].actionType)
                    {
                       
                        case ExtraActionVector.ActionType.magicCOMForce:
                            break;
                        case ExtraActionVector.ActionType.magicCOMTorque:
                            break;
                        default:
                            break;
                       
                    }
                }
            }
        }
    }

    public virtual void ConfigureRewarder(RewarderSimpleComponent rw)
    {
        var extras = rw.agent.currentBrainData.extraActionVectors;
        for (int i = 0; i < extras.Length; i++)
        {
            // Vectors of other types are skipped. A cap of zero is still passed to SetForceScale
            // and SetTorqueScale, not ignored.
            if (extras[i] is ExtraActionVector_MagicCOMForce)
            {
                ((ExtraActionVector_MagicCOMForce)extras[i]).SetForceScale(magicComMaxforce);
            }
            if (extras[i] is ExtraActionVector_MagicCOMTorque)
            {
                ((ExtraActionVector_MagicCOMTorque)extras[i]).SetTorqueScale(magicComMaxTorque);
            }
        }

        float a = magicComMaxforce;
        float b = magicComMaxTorque;
    }
}
