/*
 * Asset that holds observation configuration and builds the runtime collector chosen by
 * observationCollectorType. The basic and jump types get the same four observation assets, and any
 * other type logs an error and returns null.
 */
using MLAgents;
using UnityEngine;

using Assert = UnityEngine.Assertions.Assert;

[CreateAssetMenu(fileName = "BugObservationsCollector", menuName = "MLAgents/BugObservationsCollector", order = 2)]
public class ObservationCollectorSO : ScriptableObject
{
    // THIS ISN'T AFFECTED IN ANY WAY BY THE CURRICULUM.
    public ReferenceBodyPartMass.Role[] bodyPartsWeDoRaycastsFor;

    // THIS ISN'T AFFECTED IN ANY WAY BY THE CURRICULUM.
    public ReferenceBodyPartMass.Role[] bodyPartsWeCollectObsFor;

    public ObservationsCollectorType observationCollectorType;
    public BugObservationsScriptableObject observationsGoals;
    public BugObservationsScriptableObject observationsWorld;
    public BugObservationsScriptableObject observationsPerBodyPart;
    public ObservationsDataSO observationsData;

    /// <summary>
    /// This asset is not passed to collectors built by CreateObservationsCollector, and neither are
    /// the two role arrays.
    /// </summary>
    [Header("Can be null")]
    public BugObservationsScriptableObject observationsPerRodLeg;

    public enum ObservationsCollectorType
    {
        humanoidBasic,
        humanoidJump
    }

    /// <summary>
    /// Each call builds a new collector that shares the referenced assets rather than copying them.
    /// </summary>
    public IObservationCollector CreateObservationsCollector()
    {
        if (this.observationCollectorType == ObservationsCollectorType.humanoidBasic)
        {
            return new ObservationCollectorSOImpl
            {
                observationsGoals = this.observationsGoals,
                observationsWorld = this.observationsWorld,
                observationsPerBodyPart = this.observationsPerBodyPart,
                observationsData = this.observationsData
            };
        }
        else if (this.observationCollectorType == ObservationsCollectorType.humanoidJump)
        {
            return new ObservationCollectorJumpImpl
            {
                observationsGoals = this.observationsGoals,
                observationsWorld = this.observationsWorld,
                observationsPerBodyPart = this.observationsPerBodyPart,
                observationsData = this.observationsData
            };
        }

        Debug.LogError("Unknown observation collector type " + this.observationCollectorType);
        return null;
    }
}
