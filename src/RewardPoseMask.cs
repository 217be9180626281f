/*
 * Keeps a weight for each body part of the agent's MapMultiBodyBaseToRefModel. Init and Validate
 * fetch refModel again from the rewarder's agent. GetLimbsFromPhysicsModel rebuilds the list with
 * one entry of weight 1 for each body part mass.
 */
using UnityEngine;

public class RewardPoseMask : MonoBehaviour
{
	[System.Serializable]
	public class LimbMask
	{
		public MultiBodyBodyPartMass limb;
		public float maskWeight = 1;
	}

	public LimbMask[] limbs;
	public MapMultiBodyBaseToRefModel refModel;

	public void Validate()
	{
		var d = GetComponent<RewarderSimpleComponent>();
		refModel = d.agent.GetComponent<MapMultiBodyBaseToRefModel>();

		float sum = 0;
		for (int i = 0; i < limbs.Length; i++)
		{
			sum += limbs[i].maskWeight;
		}
		
	}

	public void Init()
	{
		var d = GetComponent<RewarderSimpleComponent>();
		refModel = d.agent.GetComponent<MapMultiBodyBaseToRefModel>();

		Validate();
	}

	[ContextMenu("GetLimbsFromPhysicsModel")]
	public void GetLimbsFromPhysicsModel()
	{
		var d = GetComponent<RewarderSimpleComponent>();
		refModel = d.agent.GetComponent<MapMultiBodyBaseToRefModel>();

		// Replaces any existing list, so weights set by hand are lost.
		limbs = new LimbMask[refModel.bodyPartMasses.Length];
		for (int i = 0; i < limbs.Length; i++)
		{
			limbs[i] = new LimbMask() { limb = refModel.bodyPartMasses[i], maskWeight = 1 };
		}
	}

}
