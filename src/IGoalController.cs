/*
 * Goal controller that also takes part in apparent gravity frame updates by inheriting
 * IPerBrainCalcApparentGravity. It is wired to an observation collector and notified on
 * transitions to and from it, on new start conditions, on agent reset and when a jump becomes
 * airborne. It has hooks before and after the apparent gravity and base frame update, and it
 * reports completion.
 */
using UnityEngine;

public interface IGoalController : IPerBrainCalcApparentGravity
{
    void WireUpObserver(ObservationCollectorSOImpl observer);
    void OnTransitionedToMe(BugCrawlerAgentPerBrainData fromMe);
    void OnTransitionedFromMe();

    void OnCalcNewStartConditions();

    void OnCalcNewStartConditions_SetBaseFrameAndInitialBaseFrame(float av, float deltaHeading_deg
        , Vector3 desiredFacingHeading_wld, Vector3 desiredVelHeading_BaseFrm, float desiredGroundSpeed);

    Vector3 AgentReset_GetReferenceHeadingPlusInitialOffset_wld_2D();
    void OnAgentReset();

    void PreCollectObservations_PreUpdateApparentGravityFrameAndBaseFrame();
    void PreCollectObservations_PostUpdateApparentGravityFrameAndBaseFrame();
    void PreCollectObservations_UpdateGoalDataJumpState();

    void OnJumpEnteredAirbourne();

    bool IsCompleted();
}
