/*
 * Jump variant of RewarderGeneral. Init takes the jump observation collector from the agent's
 * current brain, runs the general init, replaces the debug record with a DebuggingJump, sorts
 * source clips into pre-launch, airborne and landing sets using each clip's
 * RewarderJumpClipMetaData, and finds the airborne-indicator action vector. Reward calculation
 * stays on the inherited strategy path. Gizmos show the goal jump beside the collector's predicted
 * jump, the rig's centre of mass, and the projectile prediction while airborne.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RewarderJump : RewarderGeneral
{
    /// <summary>
    /// Filled in Init from the metadata flags; one clip can appear in several of these arrays.
    /// </summary>
    public SrcReferenceClip[] preLaunchClips;
    public SrcReferenceClip[] airbourneClips;
    public SrcReferenceClip[] landingClips;

    public ObservationCollectorJumpImpl observerJump;

    /// <summary>
    /// The last ExtraActionVector_JumpAirbourneIndicator found among the current brain's extra
    /// action vectors; DoDrawGizmos reads it whenever the rig's world-space data is current for the
    /// frame.
    /// </summary>
    public ExtraActionVector_JumpAirbourneIndicator jumpAirbourneIndicator;

    /// <summary>
    /// After Init this is the same object as db, typed so jump-specific fields can be set.
    /// </summary>
    public DebuggingJump dbj;

    public override void Validate()
    {
        base.Validate();
    }

    public override void Init(BugCrawlerAgent ag)
    {
        Debug.LogError("TODO make jump support forceMaxRewardClipSameAsGoal");
        Debug.LogError("TODO there is often a 'Was grounded for less than three frames' error. Add mechanism to avoid starting at a leave ground/land transition.");

        // Read through agent before base.Init runs, so agent must already be set on this rewarder
        // when Init is called.
        this.observerJump = (ObservationCollectorJumpImpl)agent.currentBrainData.observationCollector;

        base.Init(ag);

        {
        // Replaces the debug record the base created; dg_rewardScheme records the strategy chosen
        // during base.Init.
        db = (dbj = new DebuggingJump());
        dbj.dg_rewardScheme = this.rewardStrategy.ToString();
        }

        for (int i = 0; i < config.ciriculumStages.Length; i++)
        {
            foreach(SrcReferenceClip clip in config.ciriculumStages[i].rewardConfigSourceRefClips.sourcReferenceClips)
            {
                UnityEngine.Object component = clip.clip.GetComponent<RewarderJumpClipMetaData>();
                if(component.name.Contains("Run"))
                {
                }
                else if(component.name.Contains("Walk"))
                {
                }
            }
        }

        // split source clips into pre, jump, and post
        List<SrcReferenceClip> _preLaunchClips = new List<SrcReferenceClip>();
        List<SrcReferenceClip> _airbourneClips = new List<SrcReferenceClip>();
        List<SrcReferenceClip> _landingClips = new List<SrcReferenceClip>();
        // Each source clip must carry RewarderJumpClipMetaData; a clip with no flags set ends up
        // in none of the arrays.
        for (int i = 0; i < sourcReferenceClips.Length; i++)
        {
            RewarderJumpClipMetaData meta = sourcReferenceClips[i].clip.GetComponent<RewarderJumpClipMetaData>();
            if (meta.useForPreLaunch)
            {
                _preLaunchClips.Add(sourcReferenceClips[i]);
            }
            if (meta.useForAirbourne)
            {
                _airbourneClips.Add(sourcReferenceClips[i]);
            }
            if (meta.useForLanding)
            {
                _landingClips.Add(sourcReferenceClips[i]);
            }
        }
        preLaunchClips = _preLaunchClips.ToArray();
        airbourneClips = _airbourneClips.ToArray();
        landingClips = _landingClips.ToArray();

        for (int i = 0; i < agent.currentBrainData.extraActionVectors.Length; i++)
        {
            // If several vectors match, the last one found is kept.
            if(agent.currentBrainData.extraActionVectors[i] is ExtraActionVector_JumpAirbourneIndicator)
            {
                jumpAirbourneIndicator = (ExtraActionVector_JumpAirbourneIndicator)agent.currentBrainData.extraActionVectors[i];
            }
        }
    }

    public override void CalculateAndApplyRewardToAgent()
    {
        base.CalculateAndApplyRewardToAgent();
    }

    public override void DoDrawGizmos()
    {
        // Nothing is drawn before Init assigns physicsRig.
        if(physicsRig == null)
        {
            return;
        }

        // Goal and predicted jumps are shown only after a launch point is recorded (non-zero) and
        // before the collector reaches the airborne state; both launch points are flattened to y =
        // 0.
        if (observerJump.launchCOMPoint != Vector3.zero && observerJump.jumpState < ObservationCollectorJumpImpl.JumpState.inJumpAirbourne)
        {
            Vector3 start = observerJump.launchCOMPoint;
            start.y = 0;
            Gizmos.color = Color.blue;
            Gizmos.DrawSphere(start, 0.2f);
            Gizmos.color = Color.red;
            Vector3 forward = agent.currentBrainData.goalData.GetGoalDesiredVelocityHeading2DGrndRel_WldFrm(agent.currentBrainData.GetBaseFrame(agent.stepTracker.frameCounter), agent.stepTracker.frameCounter);
            // Target is the launch point plus the normalised ground heading times the desired
            // distance: heading (0,0,2) and distance 3 from (1,0,1) put the target at (1,0,4).
            Vector3 end = start + (forward.normalized * agent.currentBrainData.goalData.GetDesiredJumpDistance(agent.stepTracker.frameCounter));
            Gizmos.DrawSphere(end, 0.2f);

            Vector3 height = (start + end) / 2f;
            // Desired height is drawn as a vertical line rising from the midpoint between launch
            // and target.
            Gizmos.DrawLine(height, height + Vector3.up * agent.currentBrainData.goalData.GetDesiredJumpHeight(agent.stepTracker.frameCounter));

            {
                Vector3 start2 = observerJump.launchCOMPoint;
                start2.y = 0;
                Gizmos.color = Color.cyan;
                Gizmos.DrawSphere(start2, 0.2f);
                Gizmos.color = new Color(1f, 0.8f, 0.8f, 1f);
                Vector2 dirv2 = observerJump.predictedJumpDirection;
                // The collector's 2D direction maps to (x, 0, y) and is not normalised here, so
                // its length scales the drawn distance.
                Vector3 dir = new Vector3(dirv2.x, 0, dirv2.y);
                Vector3 end2 = start2 + (dir * observerJump.predictedHorizontalDistFromLaunch);
                Gizmos.DrawSphere(end2, 0.2f);

                Vector3 height2 = (start2 + end2) / 2f;
                Gizmos.DrawLine(height2, height2 + Vector3.up * observerJump.predictedHorizontalJumpHeightFromLaunch);
            }
        }

        // Centre-of-mass markers appear only when the rig's world-space values were computed on
        // this frame.
        if (physicsRig.frameCalcedWldSpaceStamp == agent.stepTracker.frameCounter)
        {
            Gizmos.color = Color.red;
            Vector3 comPos = physicsRig.GetCenterOfMassPos_wldFrm(agent.stepTracker.frameCounter);
            Gizmos.DrawWireSphere(comPos, 0.25f);

            // The cube marks a positive airborne-indicator action: magenta when the collector's
            // state is also airborne, green otherwise.
            if (jumpAirbourneIndicator.jumpAirbourneIndicator > 0f)
            {
                if (observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.inJumpAirbourne)
                {
                    Gizmos.color = Color.magenta;
                }
                else
                {
                    Gizmos.color = Color.green;
                }
                Gizmos.DrawWireCube(comPos, Vector3.one);
            }
        }

        if(observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.inJumpAirbourne)
        {
            observerJump.projectilePredictor.OnDrawGizmos(agent.stepTracker.frameCounter);
        }
    }

	[ContextMenu("Force Do Projectile Capsule Walk")]
	public void ForceDoProjectileCapsule()
	{
        // Context-menu action that runs the collector's jump prediction immediately, passing 1.5
        // and the current frame.
        observerJump.CalculateJumpPredictionIfNecessary(1.5f, agent.stepTracker.frameCounter);
	}

    /// <summary>
    /// Jump debug record holding per-step and per-episode accumulated reward terms, plus the
    /// previous episode's totals.
    /// </summary>
    [Serializable]
    public class DebuggingJump : Debugging
    {
        [Header("Debugging")]
        public string dg_rewardScheme;	
        public float db_jumpProgress;
        public float db_jumpProgressObs;
        public ObservationCollectorJumpImpl.JumpState db_jumpState;

        [Header("Last Ephisode")]
        public float db_rwd_landPose_last_ACCUM;
        public float db_rwd_jumpInd_last_ACCUM;

        [Header("This Ephisode Accumulated")]
        public float dg_GlHeightRwdACCUM;
        public float dg_GlDpeedRwdACCUM;
        public float dg_GlAngVelRwdACCUM;
        public float dg_GlAlignRwdACCUM;
        public float dg_GlMatchLandPoseRwdACCUM;
        public float db_rwd_jumpInd_ACCUM;

        [Header("This Ephisode This Step")]
        public float dg_GlHeightRwdStep;
        public float dg_GlSpeedRwdStep;
        public float dg_GlAngVelRwdStep;
        public float dg_GlAlignRwdStep;

		public override void PreOnAgentReset(BugCrawlerAgentSharedReferences agentData, int stepsSinceAgentReset)
		{
			base.PreOnAgentReset(agentData, stepsSinceAgentReset);
            
            // Totals must be copied before the accumulators are zeroed, or the last-episode fields
            // would read 0; only the landing-pose and jump-indicator totals are kept, and the
            // other four accumulators are cleared without a copy.
            db_rwd_landPose_last_ACCUM = dg_GlMatchLandPoseRwdACCUM;
            db_rwd_jumpInd_last_ACCUM = db_rwd_jumpInd_ACCUM;
            
            dg_GlHeightRwdACCUM = 0f;
            dg_GlDpeedRwdACCUM = 0f;
            dg_GlAngVelRwdACCUM = 0f;
            dg_GlAlignRwdACCUM = 0f;

            dg_GlMatchLandPoseRwdACCUM = 0f;
            db_rwd_jumpInd_ACCUM = 0f;
		}
	}
}
