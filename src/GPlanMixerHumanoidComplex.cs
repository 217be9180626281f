/*
 * Chooses one plan per body-part layer each step and composes their output into joint targets.
 * ComposeMotion first arbitrates every layer in fixed phases: reset, deactivation checks,
 * activation wishes, priority resolution, deactivation, then activation. It then runs the
 * pre-animation, animation, post-animation, IK and post-IK passes of each active plan in layer
 * order. The passes write into one shared mask array, which ApplyTargetRotsAndStrengthsToJoints
 * reads afterwards to drive the marked joints. Activations and deactivations go into a scrolling
 * log that is handed to the agent.
 */
using RootMotion.FinalIK;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;



public class GPlanMixerHumanoidComplex : GPlanMixer
{
    /// <summary>
    /// Layers are stepped in enum order within every pass, so a later layer that writes the same
    /// mask entry overwrites an earlier one. numBodyPartLayers is used as the count and must remain
    /// last.
    /// </summary>
    public enum BodyPartLayers
    {
        fullBody,
        hipsSkyhook,
        torso,
        bothLegs,
        legLeft,
        legRight,
        bothArms,
        armLeft,
        armRight,
        head,
        handLeft,
        handRight,
        numBodyPartLayers
    }
    /// <summary>
    /// Holds the single active plan of one layer and the per-step bookkeeping used to replace it.
    /// </summary>
    public class PlanLock
    {
        
        public BodyPartLayers layer { get; private set; }        
        public IGPlan plan { get; private set; } //the one that is currently being used.
        List<IGPlan> plansWantingActivation = new List<IGPlan>();
        SortPlans planSorter = new SortPlans();
        /// <summary>
        /// Hands the plan deactivated this step to the plan activated in the same step. It is
        /// cleared in PrepForStep and Activate, so it never carries over to a later step.
        /// </summary>
        IGPlan previousPlan;
        bool shouldDeactivatePlan;
        string deactivationReason;
        string activateConflictResolutionDesc;
        public PlanLock(BodyPartLayers l)
        {
            layer = l;
        }
        public void PrepForStep(int frm)
        {
            // Clears the previous step's leftovers so that the deactivation and activation phases
            // see only this step's decisions.
            plansWantingActivation.Clear();
            deactivationReason = "";
            shouldDeactivatePlan = false;
            activateConflictResolutionDesc = "";
            previousPlan = null;
        }
        public void StepPreAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm)
        {
            if(plan != null)
                plan.StepPreAnimationPass(mask, frm);
        }
        public void StepAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm)
        {
            if (plan != null)
                plan.StepAnimationPass(mask, frm);
        }
        public void StepPostAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm)
        {
            if (plan != null)
                plan.StepPostAnimationPass(mask, frm);
        }
        public void StepIKPass(GPlanPoseMask.LimbMask[] mask, int frm)
        {
            if (plan != null)
                plan.StepIKPass(mask, frm);
        }
        public void StepPostIKPass(GPlanPoseMask.LimbMask[] mask, int frm)
        {
            if (plan != null)
                plan.StepPostIKPass(mask, frm);
        }
        public bool CheckIfWantToDeactivate()
        {
            if (plan == null)  //plan is null, it can't be deactivate
                return false; 
            
            deactivationReason = "";
            shouldDeactivatePlan = false;

            // Only records the decision; the plan is actually removed later in Deactivate, after
            // conflicts have been resolved.
            if (plan.DoWeWantToDeactivate(ref deactivationReason))
            {
                shouldDeactivatePlan = true;
                return true;
            }
            return false;
        }
        public void CheckIfAnyPlansWantToActivate(List<IGPlan> allPlansForThisLayer)
        {
            for (int i = 0; i < allPlansForThisLayer.Count; i++)
            {
                if (allPlansForThisLayer[i].DoWeWantToActivate())
                    plansWantingActivation.Add(allPlansForThisLayer[i]);
            }
        }
        /// <summary>
        /// A current plan that is not first after sorting is marked to
        /// deactivate, so the higher plan can take over in Activate.
        /// </summary>
        public void ResolveActivationDeactivationConflicts()
        {
            if (plansWantingActivation.Count > 0)   //num plans wanting activation.
            {
                // List.Sort is not stable, so plans with equal priority may come out in either
                // order.
                plansWantingActivation.Sort(planSorter);  //higher priority plans come out first.
                
                //if the plan that we are going to use is not the current plan (ie the current one is not highest priority then we force deactivate)
                if (plan != null && plansWantingActivation[0] != plan)  //if this body part layer is active, see if others want to replace this guy with their plan
                {                    
                    // This also covers a current plan that no longer wants activation while
                    // another plan does; it is replaced by the top plan.
                    shouldDeactivatePlan = true;
                    deactivationReason = " forced deactivation, replacing plan with " + plansWantingActivation[0].GetName();
                }                    
            }
        }
        public bool ForceDeactivate()   //force deactives the plan.
        {
            if (plan == null)
                return false;
            shouldDeactivatePlan = true;
            deactivationReason = "Force deactivate";        
            string logmsg = "";
            // Goes straight through Deactivate, without the conflict phases used in ComposeMotion.
            return Deactivate(ref logmsg);
        }
        public bool Deactivate(ref string logMessage)
        {
            if (shouldDeactivatePlan)
            {
                logMessage = deactivationReason;
                plan.Deactivate();
                previousPlan = plan;
                plan = null;
                return true;
            }
            return false;
        }
        /// <summary>
        /// By this point plan is either null or already the top wanting plan, because conflict
        /// resolution removed any other. A plan that asked to deactivate but still wants activation
        /// is removed and then reactivated in the same step, receiving itself as previousPlan.
        /// </summary>
        public bool Activate(ref string logMessage)
        {
            bool b = false;
            // If no plan wants activation, a layer emptied this step stays empty.
            if (plansWantingActivation.Count > 0 && plan != plansWantingActivation[0])  //current plan is the highest priority?                                                                                            
            {
                logMessage = plansWantingActivation[0].GetReasonForActivation() +" "+ activateConflictResolutionDesc ;
                plan = plansWantingActivation[0];
                plan.Activate(previousPlan);
                b = true;
            }
            // Resets the per-step state whether or not anything was activated.
            previousPlan = null;
            shouldDeactivatePlan = false;
            deactivationReason = "";
            activateConflictResolutionDesc = "";
            plansWantingActivation.Clear();
            return b;
        }
    }
    class SortPlans : IComparer<IGPlan>
    {
        public int Compare(IGPlan x, IGPlan y)
        {
            // Returns a positive value when y outranks x, giving descending order: for priorities
            // 0 and 1000, Compare(0-plan, 1000-plan) is 1000, so the 1000 plan sorts first.
            return y.Priority() - x.Priority();
        }
    }
    PlanLock[] bodyPartLayers;
    List<IGPlan>[] allPlans;
    public GPlanEmergencyGetup planEmergencyGetup;
    public GPlanActionCarry planCarry;
    public GPlanActionTuck planTuck;
    public GPlanActionExtend planExtend;
    public GPlanActionStar planStar;
    public GPlanLook planLook;
    public GPlanAirbourneStabilizer planAirbourneStabilizer;

    GPlanPoseMask.LimbMask[] mask;
    public bool DO_LOG_CONSOLE = true;
    public bool wroteToLog = false;
    public CircularBuffer.CircularBuffer<string> log; //holds 50 messages as a scrolling log

    public GPlanMixerHumanoidComplex(HumanoidMecanimRigCharacterAnimationController animatorController, IAgentBrainProvider ag, BugCrawlerAgentSharedReferences sd, LifecycleTracker st)
    {
        this.animatorController = animatorController;
        this.fullBodyIK = animatorController.GetComponent<FullBodyBipedIK>();
        this.agent = ag;
        this.sharedData = sd;
        this.stepTracker = st;
        this.limbMap = animatorController.GetComponent<PhysicsRig2AnimRigMap>();
        this.log = new CircularBuffer.CircularBuffer<string>(50);

        // The enum's last member sizes the arrays, so index i always matches BodyPartLayers i.
        bodyPartLayers = new PlanLock[(int)BodyPartLayers.numBodyPartLayers];
        allPlans = new List<IGPlan>[(int)BodyPartLayers.numBodyPartLayers];
        for (int i = 0; i < bodyPartLayers.Length; i++)
        {
            bodyPartLayers[i] = new PlanLock((BodyPartLayers)i);
            allPlans[i] = new List<IGPlan>();
        }

        planCarry = new GPlanActionCarry("Carry", 
            animatorController, fullBodyIK, ag, sd, st);
        // Each plan is registered under the layer it reports, and only that layer's lock considers
        // it.
        allPlans[(int)planCarry.GetLayer()].Add(planCarry);

        planTuck = new GPlanActionTuck("Tuck",
            animatorController, fullBodyIK, ag, sd, st);
        allPlans[(int)planTuck.GetLayer()].Add(planTuck);

        planExtend = new GPlanActionExtend("Extend",
            animatorController, fullBodyIK, ag, sd, st);
        allPlans[(int)planTuck.GetLayer()].Add(planExtend);

        planStar = new GPlanActionStar("Star",
            animatorController, fullBodyIK, ag, sd, st);
        allPlans[(int)planTuck.GetLayer()].Add(planStar);

        planEmergencyGetup = new GPlanEmergencyGetup("EmergencyGetup",
            animatorController, fullBodyIK, ag, sd, st);
        allPlans[(int)planEmergencyGetup.GetLayer()].Add(planEmergencyGetup);

        planLook = new GPlanLook("Look",
            animatorController, fullBodyIK, ag, sd, st);
        allPlans[(int)planLook.GetLayer()].Add(planLook);
                
        planAirbourneStabilizer = new GPlanAirbourneStabilizer("Airbourne",
           animatorController, fullBodyIK, ag, sd, st);
        allPlans[(int)planAirbourneStabilizer.GetLayer()].Add(planAirbourneStabilizer);

        // One mask entry per reference body part, with indices shared with bodyPartMasses and
        // limbMappings.
        mask = new GPlanPoseMask.LimbMask[sharedData.referenceModelCompare.bodyPartMasses.Length];
        for (int i = 0; i < mask.Length; i++)
        {
            mask[i] = new GPlanPoseMask.LimbMask();
            mask[i].name = sharedData.referenceModelCompare.bodyPartMasses[i].name;
            mask[i].uses = false;
        }

    }

    void ResetMaskToNoneUse()
    {
        // Runs at the start of every step, so a body part is driven only if some plan marks it
        // during that step.
        for (int i = 0; i < mask.Length; i++)
        {
            mask[i].uses = false;
            mask[i].tempTargetRotation_local = Quaternion.identity;
        }
    }

    void WriteToLog(string msg)
    {
        // Flags that the log changed this step, so ComposeMotion passes it to the agent only when
        // needed.
        wroteToLog = true;
        log.PushBack(msg);
        if (DO_LOG_CONSOLE)
            Debug.Log(msg);
    }
    public override void ForceDeactivateAllPlans()
    {
        for (int i = 0; i < bodyPartLayers.Length; i++)
        {
            // Captured before ForceDeactivate clears it, so the log can name the plan.
            IGPlan plan = bodyPartLayers[i].plan;
            if(bodyPartLayers[i].ForceDeactivate())
                WriteToLog(stepTracker.frameCounter + " DEACTIVATE " + plan + " Force deactivate.");                
        }
        // Pushed unconditionally, unlike ComposeMotion, which pushes only in the editor and only
        // after a change.
        agent.SetActionLog(log.ToArray());
    }
    public override void ComposeMotion()
    {
        int frm = stepTracker.frameCounter;
        wroteToLog = false;
        ResetMaskToNoneUse();

        for (int i = 0; i < bodyPartLayers.Length; i++)
        {
            bodyPartLayers[i].PrepForStep(frm);
        }              
        // Each phase runs across all layers before the next phase starts, so every decision is
        // made before any plan is removed or added.
        for (int i = 0; i < bodyPartLayers.Length; i++)
        {
            bodyPartLayers[i].CheckIfWantToDeactivate();
        }
        for (int i = 0; i < bodyPartLayers.Length; i++) 
        {
           bodyPartLayers[i].CheckIfAnyPlansWantToActivate(allPlans[i]);    
        }
        for (int i = 0; i < bodyPartLayers.Length; i++)
        {
            bodyPartLayers[i].ResolveActivationDeactivationConflicts();
        }
        for (int i = 0; i < bodyPartLayers.Length; i++)
        {
            string logmsg = "";
            IGPlan planBeforeItWasDeactivated = bodyPartLayers[i].plan;
            if (bodyPartLayers[i].Deactivate(ref logmsg))
            { 
                WriteToLog(frm + " DEACTIVATE " + planBeforeItWasDeactivated+" "+logmsg);
            }
        }
        for (int i=0;i< bodyPartLayers.Length;i++)
        {
            string logmsg = "";
            if (bodyPartLayers[i].Activate(ref logmsg))
            {
                WriteToLog(frm + " ACTIVATE " + bodyPartLayers[i].plan+" "+logmsg);

            }
        }

        // The base pivot is placed from the brain's base frame before any pass runs, so the plans
        // pose the rig relative to this step's frame.
        animatorController.charactorBasePivot.rotation = agent.GetCurrentBrainData(frm).GetBaseFrame(frm).GetBaseFrame2WldRot(frm);
        Vector3 position_offset = limbMap.hips.physicsBone.transform.position - limbMap.hips.animBone.position;
        animatorController.charactorBasePivot.position = agent.GetCurrentBrainData(frm).GetBaseFrame(frm).GetBaseFramePivot_wld(frm);
        

        // Pass order is fixed: all pre-animation work, then animation, post-animation, IK, and
        // finally post-IK. Each pass reads the mask left by the earlier ones.
        for (int i = 0; i < bodyPartLayers.Length; i++)
        {
            bodyPartLayers[i].StepPreAnimationPass(mask, frm);          
        }
        //first we set the animator pose.
        for (int i = 0; i < bodyPartLayers.Length; i++)
        {
            bodyPartLayers[i].StepAnimationPass(mask, frm);            
        }
        for (int i = 0; i < bodyPartLayers.Length; i++)
        {
            bodyPartLayers[i].StepPostAnimationPass(mask, frm);
        }


        //then we configure the IK to make sure that it tranfers the animator pose to the character
        for (int i = 0; i < bodyPartLayers.Length; i++)
        {
            bodyPartLayers[i].StepIKPass(mask, frm);
        }
        for (int i = 0; i < bodyPartLayers.Length; i++)
        {
            bodyPartLayers[i].StepPostIKPass(mask, frm);
        }

        if (UnityEngine.Application.isEditor )
        {
            //only write to log if something happened here.
            if(wroteToLog)
                agent.SetActionLog( log.ToArray());
        }

    }
    public override void ApplyTargetRotsAndStrengthsToJoints()
    {
        // The brain output is applied first, so the plan-driven targets below override it for
        // every masked part.
        if (agent.shouldAutoApplyBrainOutputToPhysicsRig() )
        {
            agent.ApplyTargetRotsAndStrengthsToJoints();
        }

            
        int numPlansUsed = 0;
        // Assumes limbMappings, mask and bodyPartMasses have the same length, because one index is
        // used for all three.
        for (int i = 1; i < limbMap.limbMappings.Length; i++)//starting at 1 skips comparing root
        {
            if (mask[i].uses )
            {
                numPlansUsed++;
                PhysicsRig2AnimRigMap.LimbMapping map = limbMap.limbMappings[i];
                MultiBodyBodyPartMass bpt = sharedData.referenceModelCompare.bodyPartMasses[i];

                JointDrive jd = new JointDrive();
                jd.positionSpring = 2000;
                jd.positionDamper = 20;
                jd.maximumForce = 1800;
                // Masked joints get a fixed slerp drive (spring 2000, damper 20, max force 1800)
                // and zero target angular velocity, whatever drive the brain set before.
                bpt.myJoint.slerpDrive = jd;
                bpt.myJoint.targetAngularVelocity = Vector3.zero;

                bpt.SetJointTargetRotation_local(mask[i].tempTargetRotation_local);
            }
        }
    }

   public override void OnDrawGizmos()
    {
        // Only layers with an active plan draw, so gizmos that rely on activation-time state are
        // not drawn before it exists.
        for (int i = 0; i < bodyPartLayers.Length; i++)
        {
            if (bodyPartLayers[i].plan != null)
            {
                bodyPartLayers[i].plan.OnDrawGizmos();
            }
        }
    }

}
