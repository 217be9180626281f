/*
 * Holds observation limits and body dimensions in a ScriptableObject asset. All the values sit in
 * one nested serializable ObservationData instance that can be edited in the inspector.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "BugObservationsData", menuName = "MLAgents/BugObservationsData", order = 2)]
public class ObservationsDataSO : ScriptableObject
{

    [System.Serializable]
    public class ObservationData
    {
        public float ObsMaxSpeed;
        public float ObsMaxReverseSpeed;
        public float ObsMaxAngularVelocity;
        public float ObsMaxModelDim;
        public float ObsMaxJumpHeight;
        public float ObsMaxJumpDistance;

        public float capsuleHeightStand = 1.8f;
        public float capsuleRadius = 0.5f;

        public float maxLegLength = 0.9f;

        public float idlePoseCOMHeight = -1;

        /// <summary>
        /// Marked obsolete, so code that still reads it gets a build warning pointing to
        /// ObsMaxLimbAngularVelocity2. Both fields default to 1.
        /// </summary>
        [System.Obsolete("Use    ObsMaxLimbAngularVelocity2  ")]
        public float ObsMaxLimbAngularVelocity = 1f;
        public float ObsMaxLimbAngularVelocity2 = 1f;
        public float ObsMaxApparentGravity = 40f;
    }
    public ObservationData data;
}
