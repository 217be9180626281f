/*
 * Asset holding one joint configuration, made from the Create menu so it can be shared.
 */
using UnityEngine;


[CreateAssetMenu(fileName = "ConfigurationConfigurableJoint", menuName = "MLAgents/ConfigurableJointConfig", order = 2)]
public class ConfigurationConfigurableJointSO : ScriptableObject
{
    public ConfigurationConfigurableJoint configJointConfig;
}
