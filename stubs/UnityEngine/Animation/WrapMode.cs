// Stand-in for the Unity engine: WrapMode (how a clip or animation state treats time past its ends).
namespace UnityEngine
{
    public enum WrapMode
    {
        Default = 0,
        Loop = 2
    }
}
