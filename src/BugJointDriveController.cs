/*
 * Builds and holds one record per physics body part, reachable by Transform through a dictionary
 * and in insertion order through a list. Initialize resets both collections and must run before a
 * fresh round of SetupBodyPart calls, since registering a Transform twice fails. SetupBodyPart
 * captures each part's Rigidbody, joint, starting pose and ground-contact component.
 * GetCurrentJointForces then copies each joint's current force and torque into its record, and in
 * the editor also appends them to size-capped animation curves.
 */
using System;
using System.Collections.Generic;
using MLAgents;
using UnityEngine;

public class BugJointDriveController : MonoBehaviour
{
    /// <summary>
    /// Lookup of part records by their Transform. Dictionary.Add throws on a Transform that is
    /// already present.
    /// </summary>
    [NonSerialized] [HideInInspector]
    public Dictionary<Transform, BugBodyPart> bodyPartsDict = new Dictionary<Transform, BugBodyPart>();
    
    /// <summary>
    /// Holds the same records as bodyPartsDict, in the order SetupBodyPart added them.
    /// </summary>
    [NonSerialized] [HideInInspector]
    public List<BugBodyPart> bodyPartsList = new List<BugBodyPart>();
    

    /// <summary>
    /// Recreates either collection if it is null, then empties both so a new setup pass starts from
    /// zero parts.
    /// </summary>
    public void Initialize()
    {
        if (bodyPartsDict == null)
        {
            bodyPartsDict = new Dictionary<Transform, BugBodyPart>();
        }

        if (bodyPartsList == null)
        {
            bodyPartsList = new List<BugBodyPart>();
        }

        bodyPartsDict.Clear();
        bodyPartsList.Clear();
    }

    /// <summary>
    /// Create BodyPart object and add it to dictionary.
    /// </summary>
    public void SetupBodyPart(Transform t, BugCrawlerAgent ag, LayerMask groundLayers)
    {
        // startingPos and startingRot hold the world pose at setup time.
        BugBodyPart bp = new BugBodyPart
        {
            rb = t.GetComponent<Rigidbody>(),
            joint = t.GetComponent<ConfigurableJoint>(),
            startingPos = t.position,
            startingRot = t.rotation
        };
        // A Rigidbody on t is required, otherwise this dereference throws.
        bp.rb.maxAngularVelocity = 100;

        // Add & Setup the ground contact script
        bp.groundContact = t.GetComponent<GroundContact>();
        // Reuses an existing GroundContact or adds one; either way the agent is assigned and Init
        // receives the same agent and ground layers.
        if (!bp.groundContact)
        {
            bp.groundContact = t.gameObject.AddComponent<GroundContact>();
            bp.groundContact.agent = ag;
        }
        else
        {
            bp.groundContact.agent = ag;
        }

        bp.groundContact.Init(ag, groundLayers);

        bp.thisJDController = this;

        // Throws if t was already registered, and because this runs first the list is then left
        // unchanged.
        bodyPartsDict.Add(t, bp);
        bodyPartsList.Add(bp);
    }
    
    public void GetCurrentJointForces()
    {
        // Parts without a joint are skipped and keep whatever values they held before.
        foreach (var bodyPart in bodyPartsDict.Values)
        {
            if (bodyPart.joint)
            {
                bodyPart.currentJointForce = bodyPart.joint.currentForce;
                bodyPart.currentJointForceSqrMag = bodyPart.joint.currentForce.magnitude;
                bodyPart.currentJointTorque = bodyPart.joint.currentTorque;
                bodyPart.currentJointTorqueSqrMag = bodyPart.joint.currentTorque.magnitude;
                // The history curves are only recorded when running in the editor.
                if (Application.isEditor)
                {
                    // Replacing a curve once it holds more than 1000 keys keeps the history from
                    // growing without bound.
                    if (bodyPart.jointForceCurve.length > 1000)
                    {
                        bodyPart.jointForceCurve = new AnimationCurve();
                    }

                    if (bodyPart.jointTorqueCurve.length > 1000)
                    {
                        bodyPart.jointTorqueCurve = new AnimationCurve();
                    }

                    bodyPart.jointForceCurve.AddKey(Time.time, bodyPart.currentJointForceSqrMag);
                    bodyPart.jointTorqueCurve.AddKey(Time.time, bodyPart.currentJointTorqueSqrMag);
                }
            }
        }
    }
}
