/*
 * Holds one leg's chain of `ConfigurableJoint`s, from the joint nearest the body out to the foot.
 * Each joint is paired by index with the `MultiBodyBodyPartMass` on the same object. `Init` gives
 * every joint the same spring drive. The per-joint helpers then advance a caller-owned counter
 * once per joint, so several legs can be walked in sequence with one running index.
 */
using UnityEngine;
using System;

using Random = UnityEngine.Random;
using MLAgents;

public class BugLegMotor : MonoBehaviour
{
    public ConfigurableJoint[] joints;

    /// <summary>
    /// Indexed per joint in `Init`, so it needs at least as many entries as `joints`.
    /// </summary>
    public int[] numMotors;

    [HideInInspector]
    public MultiBodyBodyPartMass[] bodyParts;

    public void Validate()
    {
        // Rebuilds `bodyParts` in `joints` order, the same way `Init` does.
        bodyParts = new MultiBodyBodyPartMass[joints.Length];
        for (int i = 0; i < joints.Length; i++)
        {
            bodyParts[i] = joints[i].GetComponent<MultiBodyBodyPartMass>();
        }
    }

    public void Init(float springStrength)
    {
        bodyParts = new MultiBodyBodyPartMass[joints.Length];
        for (int i = 0; i < joints.Length; i++)
        {
            bodyParts[i] = joints[i].GetComponent<MultiBodyBodyPartMass>();
        }

        int totalMotors = 0;
        for (int i = 0; i < numMotors.Length; i++)
        {
            totalMotors += numMotors[i];
        }

        // Uses `springStrength` for both the spring and the maximum force, with a fixed damper of
        // 50. `JointDrive` is a struct, so each joint receives its own copy of this template.
        JointDrive templateForOutputMotors = new JointDrive();
        templateForOutputMotors.maximumForce = springStrength;
        templateForOutputMotors.positionSpring = springStrength;
        //This was broke in unity 2019. The 10x spring strength on the feet was causing the final foot joint along to behave like it had none?
        //tired it and it automatically randomized when maximum force was set to 1 Still worked better with stronger motor set for all.
        templateForOutputMotors.positionDamper = 50;

        int startingOut = 0;

        for (int i = 0; i < joints.Length;i++)
        {
            ConfigurableJoint j = joints[i];

            Limit xLim = new Limit();
            xLim.low = j.lowAngularXLimit.limit;
            xLim.high = j.highAngularXLimit.limit;

            startingOut++;
            for (int k = 1; k < numMotors[i]; k++)
            {
                Limit yzLim = new Limit();
                yzLim.low = -j.angularYLimit.limit;
                yzLim.high = j.angularYLimit.limit;
                startingOut++;
            }


            // Sets the same drive on the X, YZ and slerp drives; which one takes effect depends on
            // each joint's rotation drive mode.
            j.angularXDrive = templateForOutputMotors;
            j.angularYZDrive = templateForOutputMotors;
            j.slerpDrive = templateForOutputMotors;
        }
    }

    public class Limit
    { public float low, high; }

    /// <summary>
    /// The foot is taken to be the body of the last joint in `joints`.
    /// </summary>
    public MultiBodyBodyPartMass GetFoot()
    {
        return bodyParts[bodyParts.Length - 1];
    }

    public void ApplyTargetRotsAndStrengthsToJoints(PoweredRagdollProfileSO.ArticulatedBodySettings articulatedBodySettings, PoweredRagdollProfileSO.JointStrengthSet jointSettings, ref int rigidBodyIdx)
    {
        for (int i = 0; i < joints.Length; i++)
        {
            bodyParts[i].ApplyNNOutputToJoint( articulatedBodySettings, jointSettings);
           
            // Advances the caller's index once per joint so the next leg continues where this one
            // stopped.
            rigidBodyIdx++;
        }

    }

    public void SetUpBodyParts(BugJointDriveController jdController, BugCrawlerAgent ag, LayerMask groundLayers, ref int bodyPartMassIdx)
    {
        for (int i = 0; i < joints.Length; i++)
        {
            BugController.SetupUpBodyPart(jdController, joints[i].transform, ag, groundLayers, bodyPartMassIdx);
            // Advances the shared body-part index once per joint, so each leg's parts get
            // consecutive indices.
            bodyPartMassIdx++;
        }
    }
}
