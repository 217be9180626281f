/// <summary>
/// Triggers a transition when the implementer's check finds one necessary.
/// </summary>
public interface SM_ITransitionChecker
{
    void TriggerTransitionIfNecessary();
}
