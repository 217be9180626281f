/// <summary>
/// Plan that works through passes named pre-animation, animation, post-animation, IK and post-IK,
/// each given a LimbMask array and a frame number. It reports whether it wants to activate or
/// deactivate, with the deactivation reason returned by ref. It is activated with the previous plan
/// passed in. Priority, name and body-part layer let a caller rank and group plans.
/// </summary>
public interface IGPlan
{
    void CalcIsPlanActive_DEPR(int frameStamp);
    bool IsPlanActive_DEPR();

    void DoSetAnimatorPose_DEPR(GPlanPoseMask.LimbMask[] mask, int frm);

    void DoConfigureIK_DEPR();


    void StepPreAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm);

    void StepAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm);

    void StepPostAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm);

    void StepIKPass(GPlanPoseMask.LimbMask[] mask, int frm);

    void StepPostIKPass(GPlanPoseMask.LimbMask[] mask, int frm);

    bool DoWeWantToActivate();
    bool DoWeWantToDeactivate(ref string reasonForDeactivation);
    void ResetReasonForActivation();
    string GetReasonForActivation();

    void Deactivate();
    void Activate(IGPlan previousPlan);

    void OnDrawGizmos();

    int Priority();

    string GetName();

    GPlanMixerHumanoidComplex.BodyPartLayers GetLayer();
}
