/*
 * A kinematic reference rig for a multi-legged bug. Each physics step it turns key input and a
 * turn rate into a target heading and rebuilds a ground-aligned base frame under the feet. A
 * nested gait planner then picks and advances leg steps, the torso parts are moved to a fixed
 * height above that frame, and the lead torso part is turned to face along the lines of the feet.
 * The heading is carried between steps and held within 15 degrees of that foot-derived facing.
 * Awake must run before FixedUpdate, which does nothing until doFixedUpdate is set. Context-menu
 * setup methods pair reference parts with a physics twin rig and refuse to run unless both rigs
 * share position and rotation.
 */
using UnityEngine;

public class BugRodLegsKinematicWalker : MonoBehaviour
{
    /// <summary>
    /// World-space heading kept across physics steps; FixedUpdate turns and clamps it, then
    /// _UpdateBaseFrame projects it onto the ground plane.
    /// </summary>
    public Vector3 baseFrameFwd_wld;
    /// <summary>
    /// Body velocity in base-frame coordinates; W and S only scale it along its own direction, so a
    /// zero velocity stays zero.
    /// </summary>
    public Vector3 comVelocity_baseFrm;
    /// <summary>
    /// Turn rate in radians per second about the base frame's up, converted to degrees each step in
    /// FixedUpdate.
    /// </summary>
    public float comAngularVelocity;

    public MapMultiBodyBaseToRefModel physicsRigBodyTwin;

    public ReferenceBodyPartMass[] torsoBodyParts;

    /// <summary>
    /// Legs are paired by index with the physics twin's legs during setup; leftLegs and rightLegs
    /// are ordered front to back, as the neighbour wiring and the facing calculation rely on.
    /// </summary>
    public BugRodLegsKinematicWalkerLeg[] legs;
    public BugRodLegsKinematicWalkerLeg[] leftLegs;
    public BugRodLegsKinematicWalkerLeg[] rightLegs;

    public GaitPlanner gaitPlanner;

    public AnimationCurve stepShapeX;
    public AnimationCurve stepShapeY;
    public float minStepSpeed = 3f;

    public Transform baseFrame;

    /// <summary>
    /// Captured once in Awake as the world-y gap between the first torso part and the foot
    /// centroid; FixedUpdate holds the torso this far along the base frame's up.
    /// </summary>
    float idealHeightAboveFootContacts;
    public Vector3 db_bestStepTarget;
    /// <summary>
    /// Mean arc length a foot can sweep, where each leg contributes its yaw limit in radians times
    /// its pivot-to-foot distance, e.g. 30 degrees and a distance of 2 give about 1.05.
    /// </summary>
    public float expectedStepMaxLength;

    public void Validate()
    {

    }

    public void Init()
    {
        float stepLen = 0;
        for (int i = 0; i < legs.Length; i++)
        {
            // Needs each leg's rootPivot, which Setup_CreateLegPivotTransforms assigns.
            stepLen += legs[i].maxYaw_deg * Mathf.Deg2Rad * Vector3.Distance(legs[i].rootPivot.position, legs[i].GetFoot().transform.position);
        }
        expectedStepMaxLength = stepLen / legs.Length;
    }

    private void Awake()
    {
        // The planner sizes its per-leg velocity array from legs.Length here, so the legs array
        // must be filled before Awake and not resized afterwards.
        gaitPlanner = new GaitPlanner(this);

        Vector3 footCentroid = CalcFootCentroid_wld();
        // Measured in world y before the base frame is ever updated, so the starting pose defines
        // the walking height.
        idealHeightAboveFootContacts = (torsoBodyParts[0].transform.position - footCentroid).y;

        baseFrameFwd_wld = torsoBodyParts[0].transform.forward;
        // Seeds the facing so the first FixedUpdate clamp compares against the starting heading.
        bodyFacingForward_wld = baseFrameFwd_wld;

        Init();
    }

    private Vector3 CalcFootCentroid_wld()
    {
        var footCentroid = Vector3.zero;
        for (int i = 0; i < legs.Length; i++)
        {
            footCentroid += legs[i].GetFoot().transform.position;
        }
        footCentroid /= legs.Length;
        return footCentroid;
    }

    /// <summary>
    /// Averages feet in the base frame's local space, flattening stepping feet to the frame's own
    /// height so a lifted foot does not raise the frame; e.g. four grounded feet at local y 0.2 and
    /// two stepping feet give a centroid y of about 0.133.
    /// </summary>
    private Vector3 CalcFootCentroid_baseFrame()
    {
        var footCentroid = Vector3.zero;
        for (int i = 0; i < legs.Length; i++)
        {
            Vector3 footContact = baseFrame.InverseTransformPoint(legs[i].GetFoot().transform.position);
            if (legs[i].stepState == BugRodLegsKinematicWalkerLeg.StepState.inStep) {
                footContact.y = 0;
            }
            footCentroid += footContact;
        }
        footCentroid /= legs.Length;
        return footCentroid;
    }

    private void _CollectUserInput()
    {
        if (Input.GetKey(KeyCode.W))
            comVelocity_baseFrm += comVelocity_baseFrm.normalized * 0.1f;
        if (Input.GetKey(KeyCode.S))
            comVelocity_baseFrm -= comVelocity_baseFrm.normalized * 0.1f;
    }

    public void _UpdateBaseFrame()
    {
        // The centroid is found in the frame's current local space before the frame moves, so
        // stepping feet count as lying at the frame's present height.
        Vector3 footCentroid = baseFrame.TransformPoint(CalcFootCentroid_baseFrame());
        baseFrame.transform.position = footCentroid;

        //update ground orientation
        groundHits.Clear();

        var groundMask = physicsRigBodyTwin.groundLayers;
        Vector3 centroid = Vector3.zero;

        // A leg whose ray misses adds nothing to either the hit list or the centroid, so the
        // centroid averages only the hits.
        for (int i = 0; i < leftLegs.Length; i++)
        {
            var rayDown = -baseFrame.transform.up;
            if (leftLegs[i].DoRaycastDown(rayDown, groundMask))
            {
                groundHits.Add(leftLegs[i].raycastDown.point);
                centroid += leftLegs[i].raycastDown.point;
            }
        }

        for (int i = rightLegs.Length - 1; i >= 0; i--)
        {
            var rayDown = -baseFrame.transform.up;
            if (rightLegs[i].DoRaycastDown(rayDown, groundMask))
            {
                groundHits.Add(rightLegs[i].raycastDown.point);
                centroid += rightLegs[i].raycastDown.point;
            }
        }
        // Divides by the hit count; with no ground hits this yields NaN, which only the debug
        // centroid keeps.
        centroid /= groundHits.Count;

        Vector3 norm = Vector3.zero;
        // Summing cross products of consecutive hits around the centroid gives an averaged plane
        // normal. Left legs go front to back and right legs back to front, so the hits circle the
        // body in one direction and the normal keeps a consistent sign. Needs at least three hits;
        // with fewer the frame keeps its last up.
        for (int i = 1; i < groundHits.Count; i++)
        {
            var prev = (groundHits[i] - centroid).normalized;
            var next = (groundHits[i - 1] - centroid).normalized;
            norm += Vector3.Cross(prev, next);
        }
        norm /= (groundHits.Count - 1);
        norm.Normalize();
        if (groundHits.Count < 3)
            norm = baseFrame.up;

        db_norm = norm;
        db_groundHitCentroid = centroid;

        baseFrameFwd_wld = Vector3.ProjectOnPlane(baseFrameFwd_wld, norm).normalized;
        // The frame is rebuilt each step from the carried heading and the ground normal, tilting
        // with the terrain while keeping its yaw.
        baseFrame.rotation = Quaternion.LookRotation(baseFrameFwd_wld, norm);
    }

    public void FixedUpdate()
    {
        if (!doFixedUpdate)
            return;

        _CollectUserInput();
        // E.g. 0.5 rad/s with a 0.02 s step turns the heading about 0.57 degrees per step.
        float deg = comAngularVelocity * Time.fixedDeltaTime * Mathf.Rad2Deg;
        baseFrameFwd_wld = Quaternion.AngleAxis(deg, baseFrame.up) * baseFrameFwd_wld;

        // The heading may lead the foot-derived body facing by at most 15 degrees; with a 20
        // degree gap it is reset to 15 degrees from the facing about the same axis.
        Quaternion facingDelta = Quaternion.FromToRotation(bodyFacingForward_wld, baseFrameFwd_wld);
        float angle; Vector3 axis;
        facingDelta.ToAngleAxis(out angle, out axis);
        if (Mathf.Abs(angle) > 15)
        {
            angle = Mathf.Sign(angle) * 15;
            baseFrameFwd_wld = Quaternion.AngleAxis(angle, axis) * bodyFacingForward_wld;
        }

        // The frame is updated before the step plan so the planner sees this step's ground frame,
        // and the torso is placed only after both have run.
        _UpdateBaseFrame();

        _UpdateStepPlan();

        Vector3 idealCoMpos = baseFrame.transform.position + baseFrame.transform.up * idealHeightAboveFootContacts;
        // Every torso part gets the same shift so their layout is kept, while only the first part
        // is brought exactly to the ideal position.
        Vector3 delta = idealCoMpos - torsoBodyParts[0].transform.position;
        for (int i = 0; i < torsoBodyParts.Length; i++)
        {
            torsoBodyParts[i].transform.position = torsoBodyParts[i].transform.position + delta;
        }

        // Each side sums the front-minus-back vectors between consecutive feet; the two sides are
        // normalized separately so they weigh equally, and a side with fewer than two legs adds
        // nothing.
        Vector3 leftBodyForward = Vector3.zero;
        for (int i = 1; i < leftLegs.Length; i++)
        {
            leftBodyForward += (leftLegs[i - 1].GetFoot().transform.position - leftLegs[i].GetFoot().transform.position);
        }
        leftBodyForward.Normalize();

        Vector3 rightBodyForward = Vector3.zero;
        for (int i = 1; i < rightLegs.Length; i++)
        {
            rightBodyForward += (rightLegs[i - 1].GetFoot().transform.position - rightLegs[i].GetFoot().transform.position);
        }
        rightBodyForward.Normalize();

        Vector3 bodyFacingForward = leftBodyForward + rightBodyForward;
        bodyFacingForward = Vector3.ProjectOnPlane(bodyFacingForward, baseFrame.transform.up);
        bodyFacingForward.Normalize();

        // Kept for the next step's 15 degree clamp on the heading.
        this.bodyFacingForward_wld = bodyFacingForward;
        torsoBodyParts[0].transform.rotation = Quaternion.LookRotation(bodyFacingForward, baseFrame.transform.up);

        // Runs last so each leg works from this step's torso pose and base frame.
        for (int i = 0; i < legs.Length; i++)
        {
            legs[i].UpdateLegRodOrientationAndStretch();
        }
    }

    public void _UpdateStepPlan()
    {
        gaitPlanner.UpdatePlan();
    }

    /// <summary>
    /// Places one pivot per leg at the physics joint's anchor and parents it under the reference
    /// torso part that matches the joint's connected body. An existing rootPivot is reused rather
    /// than replaced, so the setup can be run again.
    /// </summary>
    void Setup_CreateLegPivotTransforms()
    {
        if (physicsRigBodyTwin.transform.position != transform.position
            || physicsRigBodyTwin.transform.rotation != transform.rotation)
        {
            Debug.LogError("Rigs must be aligned");
            return;
        }

        // torso part mapping.
        System.Collections.Generic.Dictionary<MultiBodyBodyPartMass, ReferenceBodyPartMass> bodyPartMassDict
            = new System.Collections.Generic.Dictionary< MultiBodyBodyPartMass, ReferenceBodyPartMass>();
        // Physics and reference torso parts are paired by index, so both lists must share order
        // and length; a repeated physics part makes Add throw.
        for (int i = 0; i < torsoBodyParts.Length; i++ )
        {
            bodyPartMassDict.Add(physicsRigBodyTwin.GetComponent<BugController>().torsoBodyParts[i],
                torsoBodyParts[i]);
        }

        foreach (var leg in legs)
        {
            if ( leg.GetComponent<ReferenceBodyPartMass>().twin.transform.position != leg.transform.position )
            {
                Debug.LogError($"{leg} leg not aligned not creating twin.");
                continue;
            }
            var rodToBody = leg.GetComponent<ReferenceBodyPartMass>().twin.GetComponent<ConfigurableJoint>();
            // The joint anchor is local to the twin; converting it with the reference leg's
            // transform depends on the position check above making the two match.
            Vector3 rodToBodyAnchor_wld = leg.transform.TransformPoint(rodToBody.anchor);

            GameObject legPivot;
            if (leg.rootPivot != null)
            {
                legPivot = leg.rootPivot.gameObject;
            }
            else
            {
                legPivot = new GameObject(leg.name + "_pivot");
            }
            legPivot.transform.rotation = leg.transform.rotation;
            legPivot.transform.position = rodToBodyAnchor_wld;
            // Throws if the joint's connected body is not one of the mapped torso parts.
            legPivot.transform.parent = bodyPartMassDict[rodToBody.connectedBody.GetComponent<MultiBodyBodyPartMass>()].transform;
            
            leg.rootPivot = legPivot.transform;
        }
    }

    [ContextMenu("Position Base Frame")]
    public void Setup_PostionBaseframe()
    {
        Vector3 footCentroid =  CalcFootCentroid_wld();
        baseFrame.position = footCentroid;
        baseFrame.rotation = torsoBodyParts[0].transform.rotation;
    }

    [ContextMenu("Setup Wire up Kinematic And Physics rigs")]
    public void Setup_WireUpKinematicAndPhysicsRigs()
    {
        if (physicsRigBodyTwin.transform.position != transform.position
            || physicsRigBodyTwin.transform.rotation != transform.rotation)
        {
            Debug.LogError("Rigs must be aligned " + Vector3.Distance(physicsRigBodyTwin.transform.position, transform.position) + "  angle "
                + Quaternion.Angle(physicsRigBodyTwin.transform.rotation, transform.rotation));
            return;
        }

        var bugController = physicsRigBodyTwin.GetComponent<BugController>();

        for (int i = 0; i < torsoBodyParts.Length; i++)
        {
            var refPart = torsoBodyParts[i];
            var physicsPart = bugController.torsoBodyParts[i].GetComponent<MultiBodyBodyPartMass>();
            refPart.twin = physicsPart;
        }

        for (int i = 0; i < legs.Length; i++)
        {
            var leg = legs[i];
            var legMotor = bugController.legs[i];
            for (int j = 0; j < leg.legSegments.Length; j++)
            {
                var refPart = leg.legSegments[j];
                var physicsPart = legMotor.joints[j].GetComponent<MultiBodyBodyPartMass>();
                refPart.twin = physicsPart;
            }
            // The last segment's offset from the first torso part, in the rig's local axes with
            // height dropped; e.g. a world offset of (1, -0.5, 2) on an unrotated rig gives (1, 0,
            // 2).
            Vector3 offset_wld = leg.legSegments[leg.legSegments.Length - 1].transform.position - torsoBodyParts[0].transform.position;
            Vector3 offset = transform.InverseTransformDirection(offset_wld);
            offset.y = 0;
            leg.offsetFromRotationCenter_baseFrameXZ = offset;
        }

        // Within a side, the leg at index i-1 (further front) becomes neighbourForward and the one
        // at i+1 becomes neighbourReverse, with null at the ends; neighbourOpposite is not set
        // here.
        for (int i = 0; i < leftLegs.Length; i++)
        {
            BugRodLegsKinematicWalkerLeg f = null, r = null;
            if (i < leftLegs.Length - 1)
                f = leftLegs[i + 1];
            if (i > 0)
                r = leftLegs[i - 1];

            leftLegs[i].neighbourForward = r;
            leftLegs[i].neighbourReverse = f;
        }

        for (int i = 0; i < rightLegs.Length; i++)
        {
            BugRodLegsKinematicWalkerLeg f = null, r = null;
            if (i < rightLegs.Length - 1)
                f = rightLegs[i + 1];
            if (i > 0)
                r = rightLegs[i - 1];

            rightLegs[i].neighbourForward = r;
            rightLegs[i].neighbourReverse = f;
        }

        Setup_CreateLegPivotTransforms();
    }

    void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawRay(torsoBodyParts[0].transform.position, comVelocity_baseFrm);
        // Draws the ground normal found in the last base-frame update at its hit centroid.
        Gizmos.DrawRay(db_groundHitCentroid, db_norm * 3);

        for (int i = 0; i < legs.Length; i++)
        {
            legs[i].DoDrawGizmos(comVelocity_baseFrm, comAngularVelocity);
        }
    }


    [ContextMenu("Setup_AlignLegsWithPhysicsModel")]
    public void Setup_AlignLegsWithPhysicsModel()
    {
        if (transform.position != physicsRigBodyTwin.transform.position
            || transform.rotation != physicsRigBodyTwin.transform.rotation)
        {
            Debug.LogError("Bodies must be aligned");
            return;
        }

        for (int l = 0; l < legs.Length; l++)
        {
            for (int s = 0; s < legs[l].legSegments.Length; s++)
            {
                legs[l].legSegments[s].transform.position = legs[l].legSegments[s].twin.transform.position;
                legs[l].legSegments[s].transform.rotation = legs[l].legSegments[s].twin.transform.rotation;
            }
        }
    }

    /// <summary>
    /// Reused each step; hit order matters because the normal is built from consecutive hits.
    /// </summary>
    System.Collections.Generic.List<Vector3> groundHits = new System.Collections.Generic.List<Vector3>();

    Vector3 db_norm;
    Vector3 db_groundHitCentroid;
    /// <summary>
    /// Gates all per-step work in FixedUpdate.
    /// </summary>
    public bool doFixedUpdate;
    /// <summary>
    /// Facing measured from the foot lines, in the base frame's plane.
    /// </summary>
    private Vector3 bodyFacingForward_wld;



#region AI_StepPlan
    /// <summary>
    /// Each physics step it advances legs that are stepping. When fewer than three are in step, it
    /// rebuilds the stepping set from the legs' states and starts steps for the best-scoring
    /// grounded legs whose score exceeds 1.
    /// </summary>
    public class GaitPlanner
    {
        BugRodLegsKinematicWalker walker;
        ComparerBugRodLegsStepScore comparer;

        private int maxNumberStepping = 3;

        public System.Collections.Generic.List<BugRodLegsKinematicWalkerLeg> steppingLegs;
        public System.Collections.Generic.List<BugRodLegsKinematicWalkerLeg> groundedLegs;

        /// <summary>
        /// Indexed like walker.legs; only entries for grounded legs are refreshed, so the others
        /// keep older values.
        /// </summary>
        Vector3[] legVelos_baseFrm;

        public GaitPlanner(BugRodLegsKinematicWalker w)
        {
            walker = w;
            steppingLegs = new System.Collections.Generic.List<BugRodLegsKinematicWalkerLeg>();
            groundedLegs = new System.Collections.Generic.List<BugRodLegsKinematicWalkerLeg>();
            comparer = new ComparerBugRodLegsStepScore();
            legVelos_baseFrm = new Vector3[walker.legs.Length];
        }

        public void UpdatePlan()
        {
            // Iterates backwards so RemoveAt does not skip the next leg.
            for (int i = steppingLegs.Count - 1; i >= 0; i--)
            {
                var doneStepBool = steppingLegs[i].AdvanceStep(walker);
                if (doneStepBool == true)
                    steppingLegs.RemoveAt(i);
            }
            if (steppingLegs.Count < maxNumberStepping)
                ChooseNewFeetToStep();
        }

        void ChooseNewFeetToStep()
        {
            float stepMag = 0;

            // Both lists are rebuilt from each leg's stepState, so legs still mid-step are added
            // back to steppingLegs below.
            groundedLegs.Clear();
            steppingLegs.Clear();

            //calc fastest foot
            Vector3 fastestFoot = Vector3.zero;
            // The fastest grounded foot's velocity is passed to every leg's reach calculation, and
            // its speed is the speed given to each new step.
            for (int i = 0; i < walker.legs.Length; i++)
            {
                if (walker.legs[i].stepState != BugRodLegsKinematicWalkerLeg.StepState.grounded)
                    continue;
                legVelos_baseFrm[i] = walker.legs[i].CalcFootVeloVector_baseFrm(walker.comVelocity_baseFrm, walker.comAngularVelocity);
                if (fastestFoot.magnitude < legVelos_baseFrm[i].magnitude)
                    fastestFoot = legVelos_baseFrm[i];
            }

            //generate and sort a list of the stepping results
            for (int i = 0; i < walker.legs.Length; i++)
            {
                if (walker.legs[i].stepState == BugRodLegsKinematicWalkerLeg.StepState.grounded)
                {
                    groundedLegs.Add(walker.legs[i]);

                    // Runs for every grounded leg before sorting; the comparer reads the leg's
                    // stepScore fields, not this return value.
                    Vector3 bestStepTarget_wld = walker.legs[i].CalculateMaxReachStepPos(walker.expectedStepMaxLength, fastestFoot, walker.baseFrame, walker.legs[i].GetFoot().transform.position, legVelos_baseFrm[i], walker.physicsRigBodyTwin.groundLayers);
                    if (bestStepTarget_wld.magnitude > stepMag)
                        stepMag = bestStepTarget_wld.magnitude;
                }
                else
                    steppingLegs.Add(walker.legs[i]);
            }
            groundedLegs.Sort(comparer);

            //choose top n legs
            while (steppingLegs.Count < maxNumberStepping && groundedLegs.Count > 0)
            {
                BugRodLegsKinematicWalkerLeg topLeg = groundedLegs[0];
                if (comparer.CalcScoreForLeg(topLeg) > 1)
                {
                    steppingLegs.Add(topLeg);
                    topLeg.StartStep(fastestFoot.magnitude);
                }
                groundedLegs.RemoveAt(0);
            }

            groundedLegs.Clear();
        }

        public class ComparerBugRodLegsStepScore : System.Collections.Generic.IComparer<BugRodLegsKinematicWalkerLeg>
        {
            BugRodLegsKinematicWalker.GaitPlanner gaitPlanner;

            /// <summary>
            /// Score is the reach length, halved when the foot's offset from its pivot points the
            /// same way as the reach. A neighbour in step forces 0 unless the foot is at least 40%
            /// of full extension out and pointing against the reach. E.g. a reach of 3 scores 3 or
            /// 1.5, but a reach of 1.8 pointing the same way scores 0.9 and does not step.
            /// </summary>
            public float CalcScoreForLeg(BugRodLegsKinematicWalkerLeg leg)
            {
                bool dotScoreIsNegative = false;
                Vector3 stepScorePivotFrm = leg.rootPivot.TransformDirection(leg.stepScoreDistFromCenter_pivotFrm).normalized;
                if (Vector3.Dot(stepScorePivotFrm, leg.stepScoreReach_wld.normalized) < 0)
                    dotScoreIsNegative = true;

                if (leg.stepScoreDistFromCenter_pivotFrm.magnitude < leg._maxExension * 0.4f || dotScoreIsNegative == false)
                {
                    if ((leg.neighbourForward != null && leg.neighbourForward.stepState == BugRodLegsKinematicWalkerLeg.StepState.inStep)
                    || (leg.neighbourReverse != null && leg.neighbourReverse.stepState == BugRodLegsKinematicWalkerLeg.StepState.inStep)
                    || (leg.neighbourOpposite != null && leg.neighbourOpposite.stepState == BugRodLegsKinematicWalkerLeg.StepState.inStep))
                        return 0;
                }

                if (dotScoreIsNegative)
                {
                    return leg.stepScoreReach_wld.magnitude;
                }
                else
                {
                    return leg.stepScoreReach_wld.magnitude * 0.5f;
                }
            }

            /// <summary>
            /// Returns the inverted order so Sort puts the highest score first; each call may
            /// compute the scores up to four times.
            /// </summary>
            public int Compare(BugRodLegsKinematicWalkerLeg a, BugRodLegsKinematicWalkerLeg b)
            {
                if (CalcScoreForLeg(a) < CalcScoreForLeg(b))
                    return 1;
                if (CalcScoreForLeg(a) > CalcScoreForLeg(b))
                    return -1;
                return 0;
            }
        }
    }
#endregion
}
