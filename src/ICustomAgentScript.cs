/// <summary>
/// Custom agent script that is initialised with a RewarderSimpleComponent, then called on each
/// fixed update and reset.
/// </summary>
public interface ICustomAgentScript
{
    void Init(RewarderSimpleComponent r);
    void OnFixedUpdate();
    void OnReset();
}
