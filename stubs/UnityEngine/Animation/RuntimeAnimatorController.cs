// Stand-in for the Unity engine: RuntimeAnimatorController (no state machine: just the clips the Animator's states play).
namespace UnityEngine
{
    /// <summary>
    /// The host lists the clips here; a state name given to Animator.Play resolves to the clip of that name.
    /// The first clip is the default state of layer 0, entered when the controller is assigned.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }
}
