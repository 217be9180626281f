/*
 * Collects an agent's observations through an IAgentObserver once Init has passed in the per-brain
 * data, shared references and lifecycle tracker. Collection has a pre step, and reset has pre and
 * post steps, with the post step taking a RewarderSimpleComponent. The collector holds replaceable
 * standing and pose-duration calculators.
 */
using UnityEngine;
using MLAgents;

public interface IObservationCollector
{
    void Init(BugCrawlerAgentPerBrainData a, BugCrawlerAgentSharedReferences sd, LifecycleTracker st, IAgentObserver obs);
    void OnTransitionedToMe(BugCrawlerAgentPerBrainData fromMe);
    void OnTransitionedFromMe();


    void PreMyCollectObservations();
    void MyCollectObservations();

    void PreOnAgentReset();
    void PostOnAgentReset(RewarderSimpleComponent rj);

    void SetIsStandingCalculator(IsStandingCalculator c);
    IsStandingCalculator GetIsStandingCalculator();

    void SetPoseDurationCalculator(PoseDurationCalculator c);
    PoseDurationCalculator GetPoseDurationCalculator();

    Vector3 GetSlopeNormal_Wld(int frm);

    BugObservationsScriptableObject.ObservationLogger GetLogger();
    void DoDrawGizmos();
}
