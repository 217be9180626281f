/*
 * Jump state driven by its brain's jump observation collector. Before the transition checks each
 * step, it queries the desired jump and jump height from the goal data while not landed. It also
 * tells the goals when the collector reports a launch this frame. On the agent's action in a
 * launch frame, DoBoostJump passes a vertical boost plus a horizontal correction to the bug
 * controller's BoostAllRBVelocitiesBy. Leaving the state resets the jump goals and the collector.
 */
using UnityEngine;

public class SMStateJump : SMState
{
    private ObservationCollectorJumpImpl obsJump;
    public SMStateJump(SMMachine machine,  string nm, BugCrawlerAgentPerBrainData pbd, BugCrawlerAgent ag) : base(machine,  nm, pbd, ag)
    {
        transitionOrder = new[]
        {
            "tumbling",
            "walk"
        };
    }

    public override void InitAndValidate()
    {
        obsJump =(ObservationCollectorJumpImpl) brainData.observationCollector ;
    }
    public override void OnTransitionedToMe(SMTransition t)
    {
        base.OnTransitionedToMe(t);
        // Re-read on entry so obsJump follows the current collector; the cast fails if the
        // collector is not a jump collector.
        obsJump =(ObservationCollectorJumpImpl) brainData.observationCollector ;
    }

    public override void OnTransitionedAwayFromMe(SMTransition t)
    {
        brainData.goalData.ResetJump();
        obsJump.Reset();
        base.OnTransitionedAwayFromMe(t);
    }

    public override void PreCheckAndTriggerTransitionIfNecessary()
    {
        base.PreCheckAndTriggerTransitionIfNecessary();
        var jump = ((ObservationCollectorJumpImpl) brainData.observationCollector);
        var jumpState = jump.jumpState;
        if (jumpState != ObservationCollectorJumpImpl.JumpState.landed)
        {
            brainData.goalData.GetDesireJump(stepTracker.frameCounter);    
        }
        
        if (jumpState != ObservationCollectorJumpImpl.JumpState.landed)
        {
            
            brainData.goalData.GetDesiredJumpHeight(stepTracker.frameCounter);
        }

        if (jump.launchedThisFrame)
        {
            brainData.goals.OnJumpEnteredAirbourne();
        }
        
    }
    
    public override void OnAgentAction()
    {
        base.OnAgentAction();
        if (((ObservationCollectorJumpImpl)brainData.observationCollector).launchedThisFrame)
        {
            Debug.Log(stepTracker.frameCounter + " OnJumpEnteredAirbourne");
            DoBoostJump();
        }
    }

    public void DoBoostJump()
    {
        Gravity instance = Gravity.SingletonInstance();
        
        var predHorizLaunchHeightDif = obsJump.predictedHorizontalJumpHeightFromLaunch;
        var targDif = brainData.goalData.GetDesiredJumpHeight(stepTracker.frameCounter);
        var velCurNrm = brainData.baseFrm.TrnsVel_Grnd2Wld(Vector3.zero, stepTracker.frameCounter);
        var curV = Vector3.Project(velCurNrm, Gravity.up);

        // The wanted vertical gain is the desired height plus 2.5.
        var predVerticleDif = targDif + 2.5f;

        var boostJump = Vector3.zero;
        
        float amountDif = predVerticleDif - predHorizLaunchHeightDif;
        // Boosts only when the wanted gain exceeds the predicted launch height and gravity exceeds
        // 0.1. For example, a difference of 1 and gravity of 9.81 give sqrt(9.81) ≈ 3.13; adding a
        // world y velocity of 0 and halving gives about 1.57 along up.
        if ((amountDif)>0
            && Gravity.mag>0.1f)
        {
            float scalar = Mathf.Sqrt(amountDif * Gravity.mag) + velCurNrm.y;
    
            boostJump =  Gravity.up * (scalar*.5f);
        }
        
        Vector3 hack = Vector3.zero;
        
        var godelta = Vector3.ProjectOnPlane(brainData.goalData.GetDesiredJumpCOMVeloWhenJumpPressed_wld(stepTracker.frameCounter), Gravity.up);
        var curDelta = Vector3.ProjectOnPlane(data.referenceModelCompare.GetCenterOfMassVelocity_wldFrm( 
            stepTracker.frameCounter), Gravity.up);
        
        // The horizontal correction is the desired minus the current centre-of-mass velocity, both
        // flattened onto the plane normal to Gravity.up, and it is added together with the
        // vertical boost.
        hack = (godelta - curDelta);
        data.bugController.BoostAllRBVelocitiesBy(  boostJump + hack);
    }

    public ObservationCollectorJumpImpl GetObservationsCollectorJump()
    {
        return obsJump;
    }
}
