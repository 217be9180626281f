/*
 * Per-clip jump metadata: which jump phases a clip serves, the normalized times at which it leaves
 * the ground and lands, and the clips that may precede it. Validate loops over allowedStartClips
 * without acting on them.
 */
using System;
using UnityEngine;

public class RewarderJumpClipMetaData : MonoBehaviour
{
	[Serializable]
	public class AllowedStartClip
	{
		public ReferenceAnimatorSampler startClip;

		[Obsolete]
		public float normalizedTimeComplete;

		[Obsolete]
		public LaunchType launchType;
	}

	public enum LaunchType
	{
		unset,
		left,
		right,
		bothFeet
	}

	public AllowedStartClip[] allowedStartClips;

	public float normalizedTimeLeaveGround;

	public float normalizedTimeLand = 1f;

	public bool useForPreLaunch;

	public bool useForAirbourne;

	public bool useForLanding;

	public void Validate()
	{
		for (int j = 0; j < allowedStartClips.Length; j++)
		{
		}
	}
}
