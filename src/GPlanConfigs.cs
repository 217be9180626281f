using UnityEngine;


/// <summary>
/// Asset listing the pose masks that plans can look up; it holds data only and adds no behaviour.
/// </summary>
[CreateAssetMenu(fileName = "PoseConfigs", menuName = "MLAgents/PoseConfigs", order = 2)]
public class GPlanConfigs : ScriptableObject 
{

    //each pose is a snapshot of the bodyparts of an animator
    //some plans have a mask tied to the plan that they can reference
    public GPlanPoseMask[] plans;
}
