/*
 * Two serializable removal enums; the disconnect mode omits Numb.
 */
namespace RootMotion.Dynamics {

	[System.Serializable]
	public enum MuscleRemoveMode {

		Sever,
		Explode,
		Numb
	}

	[System.Serializable]
	public enum MuscleDisconnectMode {
		
		Sever,
		Explode
	}
}
