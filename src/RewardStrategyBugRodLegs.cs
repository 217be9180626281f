/*
 * Computes one reward per step for a rod-legged bug agent as the product of five terms, each in
 * (0,1]. The terms score horizontal velocity against the goal, facing against the goal heading,
 * torso height against the idle pose, and how close the network's summed leg force and torque come
 * to what two SPD calculators ask for to move the torso toward a target pose. init must run first
 * to build those calculators and total the torso mass. CalculateAndApplyRewardToAgent then reads
 * the current goal and base frame, stores its intermediate values in the public db_ fields, and
 * adds the reward. DoDrawGizmos draws from those same fields.
 */
using UnityEngine;

public class RewardStrategyBugRodLegs : RewardStrategy
{

    /// <summary>
    /// Set in init from the rewarder. Every reward step and gizmo call reads it.
    /// </summary>
    BugCrawlerAgent agent;

    SPDVector3Calculator spdForceCalculator;
    SPDQuaternionCalculator spdTorqueCalculator;
    /// <summary>
    /// Sum of the torso rigidbody masses. Scales gravity and is the mass passed to the force
    /// calculator.
    /// </summary>
    float torsoMass;

    /// <summary>
    /// Inspector debug values, overwritten on every reward step. DoDrawGizmos reads the facing,
    /// torque and desired-position fields.
    /// </summary>
    public Vector3 db_veloDir_baseFrm;
    public float db_speed;
    public float db_physRigHeight;
    public Vector3 db_facingDir_wld;
    public Vector3 db_desiredForceFromLegs;
    public Vector3 db_desiredTorqueFromLegs;
    public Vector3 db_NNoutForce;
    public Vector3 db_NNoutTorque;
    public Vector3 db_desiredPos;

    [Header("Reward Info")]
    public float db_rewardVelo_01;
    public float db_rewardFacing_01;
    public float db_rewardHeight_01;
    public float db_rewardForce_01;
    public float db_rewardTorque_01;

    public override void Validate(RewarderSimpleComponent.CiriculumStage cs, RewarderSimpleComponent rs)
    {
        
    }

    public override void init(RewarderSimpleComponent rrr)
    {
        base.init(rrr);
        agent = rrr.agent;
        rewarder = rrr;

        // Gains for the linear force target. They are much stiffer than the torque gains below.
        spdForceCalculator = new SPDVector3Calculator()
        {
            kp = 40000,
            kd = 4000
        };

        spdTorqueCalculator = new SPDQuaternionCalculator()
        {
            kp = 300,
            kd = 15
        };

        BugController bc = agent.data.bugController;
        // Reset before summing so a second init does not add the masses on top of the old total.
        torsoMass = 0;
        for (int i = 0; i < bc.torsoBodyParts.Length; ++i)
        {
            torsoMass += bc.torsoBodyParts[i].myRigidbody.mass;
        }
    }

    public override void OnSetCiriculumLevel(int stageIdx)
    {
        base.OnSetCiriculumLevel(stageIdx);
    }

    public override void CalculateAndApplyRewardToAgent()
    {
        // Goal is to get reward for matching NN out forces with desired forces
        int frm = agent.stepTracker.frameCounter;

        // Always uses the first source clip for reporting, so at least one source clip must exist.
        int chosenIdx = 0;
        rewarder.maxRewardClipIdx = chosenIdx;
        RewarderSimpleComponent.SrcReferenceClip bestClip = rewarder.sourcReferenceClips[rewarder.maxRewardClipIdx];
        rewarder.db.MaxRewardClipName = bestClip.clip.name;

        var bodypartData = agent.GetComponent<GiantBugRodLegsPhysicsRigController>();

        BugAgentGoals.GoalData g = agent.currentBrainData.goalData;


        InertialReferenceFrame bframe = agent.currentBrainData.baseFrm;

        Vector3 facingDir = agent.data.bugController.GetBodyForward_wld();
        Vector3 com_wldFrm = MapMultiBodyBaseToRefModel.CalcCenterOfMass(agent.data.bugController.torsoBodyParts);
        Vector3 ang, com_groundFrm;
        // The first out value (ang) feeds the horizontal speed reward and the linear velocity for
        // the force target. The second, converted by TrnsVel_Wld2Grnd, is passed as the torso
        // angular velocity for the torque target.
        MapMultiBodyBaseToRefModel.CalcVelocityCOM(agent.data.bugController.torsoBodyParts, com_wldFrm, out ang, out com_groundFrm);
        com_groundFrm = bframe.TrnsVel_Wld2Grnd(com_groundFrm, frm);

        // Reward Velocity Direction --------------
        float rewardVelo;
        {
            Vector3 com_wldFrmWithoutYcomponent = bframe.TrnsWldDir2BaseFrmDir(ang, frm);
            // Dropping y keeps only base-frame horizontal motion, so climbing or falling does not
            // count toward speed.
            com_wldFrmWithoutYcomponent.y = 0;
            Vector3 com_groundFrmWithoutYcomponent_Dir = com_wldFrmWithoutYcomponent.normalized;
            float com_groundFrmWithoutYcomponent_MAG = com_wldFrmWithoutYcomponent.magnitude;

            float angDiff, m1, m2;
            

            // Above 0.1 the heading matters too: a 10° heading error gives exp(-2) ≈ 0.135, and a
            // 0.5 speed error gives exp(-0.5) ≈ 0.61, for a product of about 0.082. At lower
            // desired speeds the heading is ignored and only the speed match counts.
            if (g.GetGoalDesiredSpeedGrndRel(frm) > 0.1f) {
                angDiff = Vector3.Angle(com_groundFrmWithoutYcomponent_Dir, g.GetGoalDesiredVelocityHeading2DGrndRel_BaseFrm(frm));
                m1 = Mathf.Exp(-0.2f * angDiff);
                m2 = Mathf.Exp(-1f * Mathf.Abs(com_groundFrmWithoutYcomponent_MAG - g.GetGoalDesiredSpeedGrndRel(frm)));
                rewardVelo = m1 * m2;
            }
            else
            {
                rewardVelo = Mathf.Exp(-1f * Mathf.Abs(com_groundFrmWithoutYcomponent_MAG - g.GetGoalDesiredSpeedGrndRel(frm)));
            }

            db_veloDir_baseFrm = com_groundFrmWithoutYcomponent_Dir;
            db_speed = com_groundFrmWithoutYcomponent_MAG;
            db_rewardVelo_01 = rewardVelo;
        }

        // Reward Facing Direction -------------
        float rewardFacing;
        {
            float angDiff;
            
            angDiff = Vector3.Angle(facingDir, g.GetGoalReferenceHeading_wld(frm));
            // Angle is in degrees, so a 5° error already halves the term to about 0.37.
            rewardFacing = Mathf.Exp(-0.2f * angDiff);

            db_facingDir_wld = facingDir;
            db_rewardFacing_01 = rewardFacing;
        }

        // Reward Height -------------
        float rewardHeight;
        float idleHeight;
        {
            idleHeight = agent.currentBrainData.brainConfig.observationsCollector.observationsData.data.idlePoseCOMHeight;
            float physHeight = bodypartData.GetHeightFromFootCentroid(frm);
            // A height error of 1 unit gives exp(-1) ≈ 0.37.
            rewardHeight = Mathf.Exp(-1f * Mathf.Abs(physHeight - idleHeight));

            db_physRigHeight = physHeight;
            db_rewardHeight_01 = rewardHeight;
        }

        // Reward Force Apply -------------
        float rewardForceApply;
        {
            Vector3 desiredPos = com_wldFrm;
            Vector3 vel = ang;
            Vector3 desVel = g.GetGoalDesiredVelocityHeading2DGrndRel_WldFrm(bframe,frm) * g.GetGoalDesiredSpeedGrndRel(frm);


            
            Vector3 torsoPosWld = desiredPos;

            // Target torso point: the foot centroid, plus idleHeight along apparent-gravity up,
            // plus one physics step of the desired velocity.
            Vector3 desiredTorsoPosFromLegs = bodypartData.GetFootCentroid()
                + bframe.GetApparentGravityUpWld(frm) * idleHeight
                + desVel * Time.fixedDeltaTime;

            // Gravity scaled by torso mass, passed to the SPD force calculation together with the
            // position and velocity targets.
            Vector3 gravity = Gravity.gravity * torsoMass;
            Vector3 desiredForceFromLegs = spdForceCalculator.ComputeSDPForce(torsoPosWld, vel, desiredTorsoPosFromLegs, desVel, torsoMass, gravity);
            db_desiredForceFromLegs = desiredForceFromLegs;
            db_desiredPos = desiredTorsoPosFromLegs;
            

            Quaternion currentOrientation = Quaternion.LookRotation(agent.data.bugController.GetBodyForward_wld(), agent.data.bugController.GetBodyTorsoUp());
            // The target orientation faces the goal heading and uses the ground normal under the
            // feet as up, so on a slope the torso should tilt with the ground.
            Quaternion desiredOrientation = Quaternion.LookRotation(g.GetGoalReferenceHeading_wld(frm), bodypartData.GetGroundNormalFromFeet_wld(frm));

            Vector3 angularVelocity = com_groundFrm;
            // The desired spin is the goal turning rate about the ground normal.
            Vector3 desiredAngularVelocity = bodypartData.GetGroundNormalFromFeet_wld(frm) * g.GetTurningAngularVelocity(frm);

            // Uses only the first torso part's inertia, so the torque target treats that part as
            // the whole torso.
            Vector3 inertiaTensor = agent.data.bugController.torsoBodyParts[0].myRigidbody.inertiaTensor;
            Quaternion inertiaTensorRotation = agent.data.bugController.torsoBodyParts[0].myRigidbody.inertiaTensorRotation;
            Vector3 desiredTorqueFromLegs = spdTorqueCalculator.ComputeTorqueSPD(desiredOrientation, desiredAngularVelocity, currentOrientation, angularVelocity, inertiaTensor, inertiaTensorRotation, Vector3.zero);
            db_desiredTorqueFromLegs = desiredTorqueFromLegs;

            Vector3 nnOutforce = Vector3.zero;
            Vector3 nnOutTorque = Vector3.zero;

            // This cast throws unless the agent is a BugCrawlerAgentRodLegsMaster.
            BugCrawlerAgentRodLegsMaster agentRodLeg = (BugCrawlerAgentRodLegsMaster)agent;
            nnOutforce = Vector3.zero;
            nnOutTorque = Vector3.zero;
            // Indexes legControllers with the same i, so it needs at least as many leg controllers
            // as leg targets.
            for (int i = 0; i < agentRodLeg.targetsForLegs.Length; ++i)
            {
                Vector3 legRelRootPos = bodypartData.legControllers[i].rootPivot.position - com_wldFrm;
                nnOutforce += agentRodLeg.targetsForLegs[i].forceRawNNOutput_baseFrm *agentRodLeg.forceScale;

                // Each leg adds its own scaled torque plus the moment of its scaled force about
                // the torso centre of mass, taken from the leg root pivot.
                nnOutTorque += agentRodLeg.targetsForLegs[i].torqueRawNNOutput_baseFrm * agentRodLeg.torqueScale + Vector3.Cross(legRelRootPos, agentRodLeg.targetsForLegs[i].forceRawNNOutput_baseFrm * agentRodLeg.forceScale);
            }
            db_NNoutForce = nnOutforce;
            db_NNoutTorque = nnOutTorque;



            float forceDif = Vector3.Distance(desiredForceFromLegs, nnOutforce);
            // The small rate keeps large force gaps from zeroing the term: a 10,000 gap gives
            // exp(-0.2) ≈ 0.82.
            rewardForceApply = Mathf.Exp(-0.00002f * forceDif);


            float torqueDif = Vector3.Distance(desiredTorqueFromLegs, nnOutTorque);
            float rewardTorque = Mathf.Exp(-0.00002f * torqueDif);

            db_rewardForce_01 = rewardForceApply;
            db_rewardTorque_01 = rewardTorque;
        }

        // A product, so any one term near zero makes the whole reward near zero.
        agent.AddReward(rewardHeight * rewardVelo * rewardFacing * db_rewardForce_01 * db_rewardTorque_01);
    }

    /// <summary>
    /// Rays start at the hips: cyan is the goal heading, dimmer cyan the measured facing, orange
    /// the desired torque direction at length 5. A unit wire sphere marks the desired torso point.
    /// </summary>
    public override void DoDrawGizmos()
    {
        int frm = agent.stepTracker.frameCounter;
        Vector3 point = agent.data.bugController.hips.transform.position;

        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawRay(point, agent.currentBrainData.goalData.GetGoalReferenceHeading_wld(frm));

            Gizmos.color = Color.cyan * 0.5f;
            Gizmos.DrawRay(point, db_facingDir_wld);

            Gizmos.color = DebugColors.orange;
            Gizmos.DrawRay(point, db_desiredTorqueFromLegs.normalized*5);

            Gizmos.DrawWireSphere(db_desiredPos, 1);
        }



    }
}
