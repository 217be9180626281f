/*
 * Holds per-clip getup timing markers in normalized clip time; normalizedTimeStanding defaults to
 * 1 and Validate does nothing.
 */
using UnityEngine;

public class RewarderGetupExtraData : MonoBehaviour
{
	[Tooltip("RewardSwitchesAtThisTime")]
	public float normalizedTimeStanding = 1f;

	public float normalizedTimeAnimStarts;

	public float normalizedTimeNothingButFeetTouchGround;

	public void Validate(string clipName)
	{
	}
}
