/*
 * Serializable enum naming the three coordinate axes X, Y and Z.
 */
using UnityEngine;

namespace RootMotion {
	#region Enums

	[System.Serializable]public enum Axis { X, Y, Z }

	#endregion Enums
}
