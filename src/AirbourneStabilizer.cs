/*
 * Keeps a falling ragdoll's hips oriented by attaching a configurable joint target (the skyhook)
 * to the hip rigidbody while airborne and steering its rotation on each update.
 * UpdateSkyHookStabilizer takes its gravity direction and base-frame rotation from the predicted
 * landing ground when that ground's apparent gravity is within 45 degrees of world down, and from
 * the inertial base frame otherwise. It then decides whether the joint should be connected, using
 * gravity strength, foot-to-COM alignment and spin rate. While connected, it turns the goal
 * velocity into a tilt, limits it to a cone around the predicted ground normal, and orients the
 * target. Initialize must run first, and DoDrawGizmos draws the values cached by the last update.
 */
using UnityEngine;

public class AirbourneStabilizer
{
    [HideInInspector]
    public ConfigurationConfigurableJoint hipStabilizerJointConfig;
    public Rigidbody ragdollBody;
    public ConfgJointWrapper skyhookTarget;

    //Internal holoder of useful refs so we don't have to pass them around.       
    BugController bugController;
    MapMultiBodyBaseToRefModel physicsRig;
    BugCrawlerAgentPerBrainData perBrainData;
    LifecycleTracker stepTracker;

    InvertedPendulumCalculator invertedPendulumCalculator;

    /// <summary>
    /// Stores the shared references. ragdollBody is read from bugController.hips, so
    /// sharedData.bugController must already be set. It also allocates the two-slot foot-center
    /// array that UpdateSkyHookStabilizer and DoDrawGizmos index.
    /// </summary>
    public void Initialize(BugCrawlerAgentSharedReferences sharedData,
        LifecycleTracker stepTracker,
        ConfgJointWrapper otherSkyhookTarget,
        ConfigurationConfigurableJoint jointConfig,
        BugCrawlerAgentPerBrainData pbd)
    {
        Debug.LogError("TODO conditions for in and out of airbourne. Not all ground contacts are landable. Sould go airbourne in tumbling and walk if more than 1 meter off the ground.");
        
        Debug.LogError("TODO Test Airbourne stabilizer should only connect if physicsRig angular velo is below threshold");
        Debug.LogError("TODO Test Airbouren stabilizer should only connect if physicsRig is reasonably vertical");
        Debug.LogError("TODO Test Airbourne stabilizer should disconnect if physicsRig angular velo becomes large (head hits in flight and sends body spinning");
        Debug.LogError("TODO Test Jump, not all contacts are landing. eg. head hit sends body spinning.");

        
        Debug.LogError("TODO Test Airbourne stabilizer, when landing on an fast moving platform (train roof), we try to tilt on landing so that we accelerate/decelerate to match speed of platform. this tilt can be more than 90 degrees from ground-normal if platform is also accelerating.");


        this.hipStabilizerJointConfig = jointConfig;
        this.bugController = sharedData.bugController;
        this.physicsRig = sharedData.referenceModelCompare;
        this.stepTracker = stepTracker;
        this.skyhookTarget = otherSkyhookTarget;
        perBrainData = pbd;
        this.ragdollBody = bugController.hips.myRigidbody;
        db_footCenters = new Vector3[2];

        invertedPendulumCalculator = new InvertedPendulumCalculator();
    }

    /// <summary>
    /// Only appended to the connect and disconnect log messages.
    /// </summary>
    string db_shouldBeConnectedReasons = "";

    public void UpdateSkyHookStabilizer(bool isAribourne)
    {
        int fc = this.stepTracker.frameCounter;
        
        
        // Disconnect is called on every grounded update, whether or not the joint is currently
        // connected.
        if (!isAribourne)
        {
            Debug.Log(fc + " AirbourneStabilizer disconnecting because not airbourne.");
            Disconnect();
            return;
        }
        
        //Code for the airborne stabilizer. Keep the hips level when falling.
        //When bug is falling we attach the configurable joint to the hips and pull it into the
        //position we want.
        InertialReferenceFrame baseFrame = this.perBrainData.GetBaseFrame(fc);
        Vector3 gravDown = Vector3.up;
        float gravMag = Gravity.mag;
        Quaternion baseFrame2Wld_rot = baseFrame.GetBaseFrame2WldRot(fc);
        Vector3 db_platfromVelocity_wld = Vector3.zero;

        // Fills db_footCenters[0] and [1] and db_footRadius. The centroid is the base of the
        // foot-to-COM vector used in the connection test.
        Vector3 footCentroid_wld = this.bugController.CalcFootCentroid_wld(db_footCenters,out this.db_footRadius);
        Vector3 foot2com_wld = this.physicsRig.GetCenterOfMassPos_wldFrm(fc) - footCentroid_wld;
        Vector3 com_angularVelocity = this.physicsRig.GetCenterOfMassAngularVelocity_wldFrm(fc);


        GroundColliderManager.CalcedGroundDynamicsData calcedGroundData= baseFrame.GetProjectilePredictionGroundData(fc);
        bool I_HAVE_GROUND_FORCE = false;
        
        // Mathf.Cos(45°) ≈ 0.707, so predicted ground data is used only when its apparent gravity
        // points within 45 degrees of world down and has positive strength.
        if (calcedGroundData != null && calcedGroundData.groundApparentGravityStrength > 0f &&
                            Vector3.Dot(calcedGroundData.groundApparentGravityDir_wld, Gravity.down)  > Mathf.Cos(45 *Mathf.Deg2Rad))
        {
            this.db_predictedGroundHit = calcedGroundData;

            db_platfromVelocity_wld = this.physicsRig.GetCenterOfMassVelocity_wldFrm(fc)  - calcedGroundData.groundVelocity_wld;

            Vector3 down = -calcedGroundData.groundApparentGravityDir_wld;
            Vector3 forward = baseFrame.GetCapsulePredictor().GetPredictedLandingCapsuleForward(fc);
            // The predicted landing forward is flattened onto the plane perpendicular to apparent
            // gravity before it seeds the ground's base-frame axes.
            forward = Vector3.ProjectOnPlane(forward, down).normalized;

            calcedGroundData.InitBaseFrameFwdAndUp(forward, down, (IPerBrainCalcApparentGravity)perBrainData.goals.goalController,fc);
            calcedGroundData.FindBaseFrameRotation_ag(perBrainData.goals.goalController, false,fc);
            I_HAVE_GROUND_FORCE = true;

            gravDown = -calcedGroundData.groundApparentGravityDir_wld;
            gravMag = calcedGroundData.groundApparentGravityStrength;
            // The quaternion product applies baseFrameRot_ag first, then
            // apparentGravUp2gravUp_wld. This yields a base-frame-to-world rotation aligned with
            // the landing ground.
            baseFrame2Wld_rot = calcedGroundData.apparentGravUp2gravUp_wld * calcedGroundData.baseFrameRot_ag;
            
        }

        if (!I_HAVE_GROUND_FORCE)
        {            
            gravDown = baseFrame.GetApparentGravityUpWld(fc);
            gravMag = baseFrame.GetApparentGravityStrength(fc);
            baseFrame2Wld_rot = baseFrame.GetBaseFrame2WldRot(fc);
            db_platfromVelocity_wld = baseFrame.GetCenterOfMassVelocityGrndRel_wldFrm(fc);
        }

        // It is cleared right after use, so DoDrawGizmos only draws a ground hit if one is set
        // between updates.
        db_predictedGroundHit = null;

        // Connect only under real gravity (above 0.01), with the foot-to-COM direction within 45
        // degrees of gravDown, and while spinning slower than 4 rad/s. For example, an angular
        // speed of 5 forces a disconnect.
        bool shouldBeConnected =
            ( gravMag > 0.01f)
            && ( Vector3.Dot(foot2com_wld.normalized, gravDown) > Mathf.Cos(45f * Mathf.Deg2Rad));
        float angularVelocityMag = com_angularVelocity.magnitude; 
        shouldBeConnected &=  angularVelocityMag <4f;
       
        
        // The connect and disconnect checks run before the final block, so the positioning below
        // sees the joint state as updated this frame.
        if (!this.skyhookTarget.JointHasConnectedBody() && shouldBeConnected )
        {
            _ConnectJoint();
            Debug.Log(fc + " Connecting AirbourneStabilizer beacuse: "+db_shouldBeConnectedReasons);
        }
        if (this.skyhookTarget.JointHasConnectedBody() && !shouldBeConnected)
        {

            Debug.Log(fc + " Disconnecting AirbourneStabilizer beacuse: " + db_shouldBeConnectedReasons);
            Disconnect();
        }
        if (this.skyhookTarget.JointHasConnectedBody())
        {


            // The target position follows the hips' current position, so only orientation is
            // actually driven.
            Vector3 skyPos = this.bugController.hips.transform.position;


            Quaternion skyRot;

            Vector3 tiltFromUpToAchiveAcc_wld = gravDown;

            //First we see what tilt is required to achieve the desired acceleration.
            //_baseFrame2Wld_rot included here because apparent gravity up may have a different yaw than our hips b/c of turn strategy - prediction does not take yaw turn-strategy into account.
            Quaternion trot = Quaternion.Inverse(baseFrame2Wld_rot);
            Vector3 com_vel = trot * baseFrame.GetCenterOfMassVelocityGrndRel_wldFrm(fc);
            com_vel.y = 0;
            Vector3 desiredAcc = trot * perBrainData.goalData.GetGoalDesiredVelocityHeading2DGrndRel_WldFrm(baseFrame,fc) * perBrainData.goalData.GetGoalDesiredSpeedGrndRel(fc);
            // The gap between goal velocity and current horizontal velocity is used directly as
            // the desired acceleration.
            Vector3 desiredAccClamped = desiredAcc - com_vel;
            float gravMinapex = gravMag;
            // Each horizontal component is clamped to ±gravity strength, and y is dropped. For
            // example, with gravMag 9.81, an x of 15 becomes 9.81 and a z of -3 stays -3.
            desiredAccClamped = new Vector3(Mathf.Clamp(desiredAccClamped.x, -gravMinapex, gravMinapex), 0, Mathf.Clamp(desiredAccClamped.z, -gravMinapex, gravMinapex));

            Vector3 tiltToAcc = InvertedPendulumCalculator.ComputeTiltedAlignmentToAchieveDesiredGroundAcceleration(Gravity.mag, desiredAccClamped);
            tiltFromUpToAchiveAcc_wld = baseFrame2Wld_rot * tiltToAcc;

            Plane feetAndComPlane = new Plane(db_footCenters[0], db_footCenters[1], this.physicsRig.GetCenterOfMassPos_wldFrm(fc));
            // This is the angle between the tilt and its projection onto the plane through both
            // foot centers and the COM. It is 0 when the tilt lies in that plane.
            float tiltAngleFromPlane = Vector3.Angle(Vector3.ProjectOnPlane(tiltFromUpToAchiveAcc_wld, feetAndComPlane.normal), tiltFromUpToAchiveAcc_wld);
            // The cast throws if the observation collector is not an ObservationCollectorJumpImpl,
            // so this path assumes a jump-capable collector.
            if (((ObservationCollectorJumpImpl)perBrainData.observationCollector).airbournePreparingToland && tiltAngleFromPlane > 8f)
            {
                Debug.LogError("AIRBOURNE STABILIZER, COM IS NOT OVER FEET. NOT REALLY AN ERROR BUT I WANT TO SEE HOW OFTEN IT HAPPENS ANGLE WITH GRAV UP: " + tiltAngleFromPlane);
            }

            if (calcedGroundData != null)
            {
                // The tilt is kept within 65 degrees of the predicted ground hit normal whenever
                // ground data exists, even if it failed the 45-degree test above.
                tiltFromUpToAchiveAcc_wld = ProjectOnConeIfOutsideCone(baseFrame.GetCapsulePredictor().GetGroundHitNormal(fc), tiltFromUpToAchiveAcc_wld, 65f);
            }

            db_footCentroid = footCentroid_wld;
            db_foot2com = foot2com_wld;
            db_tiltFromUpToAchiveAcc_wld = tiltFromUpToAchiveAcc_wld;
            db_gravUp = gravDown;

            // Projecting forward onto the plane perpendicular to the tilt makes forward, right and
            // tilt mutually perpendicular.
            Vector3 bodyFwd_wld = Vector3.ProjectOnPlane(bugController.GetBodyForward_wld(), tiltFromUpToAchiveAcc_wld );
            Vector3 bodyRight_wld = Vector3.Cross(tiltFromUpToAchiveAcc_wld, bodyFwd_wld);
            // With Z along forward and Y along right, the rotation's +X axis works out to
            // cross(right, forward), which is the negative of the tilt direction.
            skyRot = Quaternion.LookRotation(bodyFwd_wld, bodyRight_wld);

            this.skyhookTarget.PositionAndOrient(skyPos, skyRot,this);

        }

    }

    /// <summary>
    /// If the angle between the two vectors exceeds the limit, the normal is rotated by exactly the
    /// limit about cross(normal, tilt). The result lies in the same plane, on the cone's edge, with
    /// the normal's length. For example, with a normal of up, a tilt 80 degrees toward +x and a
    /// limit of 65, the result is 65 degrees toward +x.
    /// </summary>
    Vector3 ProjectOnConeIfOutsideCone(Vector3 normal, Vector3 tilt,float maxTiltFromNormal_deg)
    {
        float angBetweenNormalAndTilt = Vector3.Angle(normal, tilt);
        if (angBetweenNormalAndTilt  > maxTiltFromNormal_deg )
        {
            Debug.Log("tilt is greater than threshold, projecting onto cone: " + maxTiltFromNormal_deg);
            Vector3 perpendicularToConePlane = Vector3.Cross(normal, tilt).normalized;


            tilt = Quaternion.AngleAxis(maxTiltFromNormal_deg, perpendicularToConePlane) * normal;
        }
        return tilt;
    }

    /// <summary>
    /// The joint configuration is applied before aligning and connecting, so the connection uses
    /// these settings from its first step.
    /// </summary>
    void _ConnectJoint()
    {
        skyhookTarget.ApplyJointConfiguration(hipStabilizerJointConfig);
        Quaternion connectedBodyRotation = Quaternion.Euler(0, -17, 0);

        skyhookTarget.AlignMeWithConnectedBodyAndConnect( Vector3.zero, connectedBodyRotation, ragdollBody,this);

    }

    /// <summary>
    /// Public so callers can release the hips outside UpdateSkyHookStabilizer.
    /// </summary>
    public void Disconnect()
    {
        Debug.Log("AirbourneStabilizer disconnect.");
        skyhookTarget.Disconnect();
    }

    public void DoDrawGizmos()
    {
        int fc = this.stepTracker.frameCounter;
        InertialReferenceFrame baseFrame = this.perBrainData.GetBaseFrame(fc);
        // The drawing origin defaults to the base-frame pivot. It is replaced by the predicted
        // landing capsule center only when the predictor ran this frame and its cast ended in a
        // hit.
        Vector3 pt = baseFrame.GetBaseFramePivot_wld(fc);

        var cp = baseFrame.GetCapsulePredictor();
        if(cp!= null && cp.frameStampCalced == fc)
        {
            if (cp.reasonForCastEnd == ProjectileCapsulePredictor.ReasonForCastEnd.hit)
            {
                pt = cp.GetPredictedLandingCapsuleCenter(fc);

                if (db_predictedGroundHit != null)
                {
                    db_predictedGroundHit.DoDrawGizmos(cp.GetGroundHitPoint(fc), 0.5f);
                }
            }
        }

        Gizmos.color = DebugColors.orange;
        Gizmos.DrawLine( this.db_footCenters[0], this.db_footCenters[1]);

        GizmoUtils.DrawWireCapsule(db_footCenters[0], db_footCenters[1], this.db_footRadius, DebugColors.orange);

        Gizmos.color = Color.cyan;
        Gizmos.DrawRay(pt, db_foot2com);
        Gizmos.DrawWireSphere(physicsRig.GetCenterOfMassPos_wldFrm(fc), 0.01f);

        Gizmos.color = Color.blue;
        Gizmos.DrawWireSphere(db_footCentroid, 0.01f);
        Gizmos.DrawRay(db_footCentroid, db_tiltFromUpToAchiveAcc_wld);
    }

    /// <summary>
    /// These debug fields are written only while the joint is connected (the foot data on every
    /// airborne update), so gizmos can show values from an earlier frame.
    /// </summary>
    Vector3 db_gravUp;
    Vector3 db_footCentroid;
    float db_footRadius;
    Vector3[] db_footCenters;
    Vector3 db_foot2com;
    Vector3 db_tiltFromUpToAchiveAcc_wld;
    GroundColliderManager.CalcedGroundDynamicsData db_predictedGroundHit;
    
}
