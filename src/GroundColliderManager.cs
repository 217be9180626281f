/*
 * Finds, each physics frame, the candidate grounds under a multi-body character and picks one as
 * its reference ground. CalcAllPossibleGroundsAndPickBest gathers colliders near the hips, adding
 * a projectile-predicted landing collider when none are near or the brain asks for it. It computes
 * apparent gravity and ground motion once per distinct rigidbody into a shared list, then raycasts
 * from each tracked effector along every distinct gravity direction and its opposite. Each
 * effector keeps a GroundDataSet whose entry 0 is freefall, and the IPerBrainCalcApparentGravity
 * callbacks choose the best ground per effector and overall; CalcBaseFrame then keeps a heading
 * frame on the chosen ground. Init must run before Clear or the ground calculation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GroundColliderManager {
    /// <summary>
    /// Default hit with a null collider; it is written into every freefall entry each frame, so
    /// IsFreefallGround stays true until a cast against a collider without a rigidbody overwrites
    /// that entry's hit.
    /// </summary>
    RaycastHit freefallRayHit;

    /// <summary>
    /// One entry per tracked effector, with the hips at index 0; sized and filled by Init.
    /// </summary>
    public EffectorGround[] allEffectorGrounds;
    /// <summary>
    /// One dynamics record per ground rigidbody seen this frame plus the freefall record; entries
    /// not stamped with the current frame are pruned in CalcAllPossibleGroundsAndPickBest, and
    /// effector entries created for a body point at the record found here for it.
    /// </summary>
    List<CalcedGroundDynamicsData> persistantCalcedGroundDatas;
    /// <summary>
    /// Dynamics of the ground the projectile prediction lands on; rebound each frame via
    /// SetRigidbody and only handed out when the prediction hit a collider.
    /// </summary>
    CalcedGroundDynamicsData projectilePredictionHitGroundData;

    public ProjectileCapsulePredictor projectilePredictor;

    /// <summary>
    /// Shared record for colliders with no rigidbody and for open air; recomputed from the global
    /// Gravity every frame.
    /// </summary>
    CalcedGroundDynamicsData freefallCalcedDynamicsData;

    /// <summary>
    /// Gravity directions already cast for the current effector; compared by exact component
    /// equality, since HashSet uses Vector3.Equals.
    /// </summary>
    HashSet<Vector3> distinctGroundDirs = new HashSet<Vector3>();

    public string debugContextString;

    /// <summary>
    /// Per-effector view of one ground: the nearest ray hit on it and a pivot placed from the hips
    /// along that ground's apparent gravity; gravity and frame values live in the shared
    /// dynamicsData.
    /// </summary>
    public class RigidBodyGroundData {
        public RaycastHit rayHit;
        public Vector3 pivot_wld;
        public float pivotDistHipsToPivot;

        public CalcedGroundDynamicsData dynamicsData;

        /// <summary>
        /// Copies hit and pivot by value but writes the dynamics values into targ's existing
        /// dynamicsData object instead of swapping the reference, so targ.dynamicsData must be
        /// non-null and anything else holding that object sees the new values.
        /// </summary>
        public void CopyTo(RigidBodyGroundData targ) {
            targ.rayHit = rayHit;
            targ.pivot_wld = pivot_wld;
            targ.pivotDistHipsToPivot = pivotDistHipsToPivot;
            dynamicsData.CopyTo(targ.dynamicsData);
        }
        public RigidBodyGroundData(CalcedGroundDynamicsData dynamicsData) {
            this.dynamicsData = dynamicsData;
        }

        /// <summary>
        /// Resets the entry for a new frame; _DoCast passes a pivot four ray lengths away, so the
        /// first real hit, clamped below one ray length, always wins UpdatePivotIfBetter.
        /// </summary>
        public void SetPivotAndHit(Vector3 pivot_wld, float pivotDistHipsToPivot, ref RaycastHit rayHit, string debugContextString, int frm) {
            this.pivot_wld = pivot_wld;
            this.pivotDistHipsToPivot = pivotDistHipsToPivot;
            this.rayHit = rayHit;
            dynamicsData._IsFreefallGround();
        }
        public void DoDrawGizmos(float a) {
            dynamicsData.DoDrawGizmos(pivot_wld, a);
        }

        /// <summary>
        /// Keeps the closest hit; ties go to the newer hit because the test is &lt;=. Example:
        /// current 1.5, a new 1.2 replaces it, a new 1.8 is ignored.
        /// </summary>
        internal void UpdatePivotIfBetter(float newPivotDist, Vector3 newPivot_wld, ref RaycastHit hit, int frm) {
            if (newPivotDist <= pivotDistHipsToPivot) {
                this.pivot_wld = newPivot_wld;
                this.pivotDistHipsToPivot = newPivotDist;
                this.rayHit = hit;
            }
        }
    }

    /// <summary>
    /// Ground state for one body part: the chosen ground, the cast origin, and height and hit
    /// details derived from them.
    /// </summary>
    public class EffectorGround {
        public MultiBodyBodyPartMass effector;
        public RigidBodyGroundData bestGroundData;
        public Vector3 castPoint_wld;
        public float HeightAboveGround;
        public Collider groundCollider;
        public Vector3 hitPoint_wld;
        public Vector3 hitNormal;
        public bool didHit;
        public bool isContactingGround;

        /// <summary>
        /// This effector's candidate grounds; entry 0 is built from the shared freefall record.
        /// </summary>
        public GroundDataSet groundData;

        public EffectorGround(MultiBodyBodyPartMass e, CalcedGroundDynamicsData freeFallGround) {
            effector = e;
            groundData = new GroundDataSet(freeFallGround);
        }

        /// <summary>
        /// With no hit it fakes a ground bigCastDist away along the best ground's apparent gravity,
        /// so height, point and normal stay usable. Example: cast point (0,1,0), gravity down,
        /// bigCastDist 2 gives height 2, point (0,-1,0) and normal (0,1,0).
        /// </summary>
        public void SetBestGround(RigidBodyGroundData best, bool didHit, float bigCastDist, Vector3 castPnt) {
            this.bestGroundData = best;
            this.castPoint_wld = castPnt;
            this.didHit = didHit;
            // Only refreshed when the effector has a ground contact component; otherwise it keeps
            // its last value.
            if (effector.myGroundContact != null) {
                isContactingGround = effector.myGroundContact.touchingGround;
            }

            if (didHit) {
                // Height is measured from the effector's cast point, whereas pivotDistHipsToPivot
                // is measured from the hips.
                HeightAboveGround = Vector3.Distance(bestGroundData.rayHit.point, castPoint_wld);
                groundCollider = bestGroundData.rayHit.collider;
                hitPoint_wld = bestGroundData.rayHit.point;
                hitNormal = bestGroundData.rayHit.normal;
            } else {
                HeightAboveGround = bigCastDist;
                groundCollider = null;
                hitPoint_wld = castPoint_wld + bestGroundData.dynamicsData.groundApparentGravityDir_wld * bigCastDist;
                hitNormal = -bestGroundData.dynamicsData.groundApparentGravityDir_wld;
            }
        }

        /// <summary>
        /// Blue sphere marks the cast origin; the hit marker, normal and height ray are drawn only
        /// when a hit was found.
        /// </summary>
        public void DoDrawGizmos(float a) {
            Gizmos.color = new Color(0f, 0f, 1f, a);
            Gizmos.DrawWireSphere(castPoint_wld, 6f);
            if (bestGroundData != null) {
                bestGroundData.DoDrawGizmos(a);
            }
            Gizmos.color = new Color(1f, 0f, 1f, a);

            if (didHit) {
                Gizmos.DrawWireSphere(hitPoint_wld, .1f);
                Gizmos.color = new Color(0, 1, 1, a * 0.05f);
                Gizmos.DrawRay(hitPoint_wld, hitNormal);
                Gizmos.color = new Color(0, 1, 1, a);
                Gizmos.DrawRay(castPoint_wld, (hitPoint_wld - castPoint_wld).normalized * HeightAboveGround);
            }
        }
    }
    /// <summary>
    /// Apparent gravity, ground motion and base heading frame for one ground rigidbody, or for open
    /// air when rigidbody is null; a single instance is shared by the effector entries that refer
    /// to that ground.
    /// </summary>
    public class CalcedGroundDynamicsData {
        /// <summary>
        /// -2 never equals frm - 1 for any frame number from 0 up, so a fresh record always counts
        /// as a new ground in CalcBaseFrame.
        /// </summary>
        public int frameCalcedApparentGravityStamp = -2;
        public int frameCalcedBaseFrameStamp = -2;
        public bool initializedBaseFrame = false;
        Transform transform;
        public Rigidbody rigidbody;
        public Vector3 groundApparentGravityDir_wld;
        public float groundApparentGravityStrength;
        /// <summary>
        /// FindBaseFrameRotation_ag applies its inverse to move vectors into the gravity frame and
        /// the rotation itself to move them back; identity when the ground has no acceleration
        /// provider.
        /// </summary>
        public Quaternion apparentGravUp2gravUp_wld;
        public Vector3 groundVelocity_wld;
        public Vector3 groundAcceleration_wld;
        public Vector3 groundJerk_wld;
        public Vector3 baseFrameFwd_wld;
        public Vector3 baseFrameUp_wld;
        public Quaternion baseFrameRot_ag;

        bool isFreefall;

        public CalcedGroundDynamicsData(Rigidbody r, bool isFreefall) {
            SetRigidbody(r, isFreefall);
        }

        /// <summary>
        /// Rebinds the record to another body and clears its stamps so the next base frame
        /// calculation treats it as new; a null body uses the global freefall transform.
        /// </summary>
        public void SetRigidbody(Rigidbody r, bool isFreefall) {

            frameCalcedApparentGravityStamp = -2;
            frameCalcedBaseFrameStamp = -2;
            initializedBaseFrame = false;
            this.rigidbody = r;
            if (rigidbody == null) {
                transform = Gravity.GetFreefallTransform();
            } else {
                transform = rigidbody.transform;
            }

            this.isFreefall = isFreefall;
        }

        public override string ToString() {
            if (rigidbody != null) {
                return "(CalcedGroundDynamicsData " + rigidbody.name + ")";
            } else {
                return "(CalcedGroundDynamicsData freefall)";
            }
        }

        /// <summary>
        /// The only place the base frame stamp is written; CalcBaseFrame compares it with frm - 1.
        /// </summary>
        private void SetBaseFrameVals(Vector3 fwd_wld, Vector3 up_wld, Quaternion rot_ag, int frm) {
            baseFrameFwd_wld = fwd_wld;
            baseFrameUp_wld = up_wld;
            baseFrameRot_ag = rot_ag;
            frameCalcedBaseFrameStamp = frm;
            initializedBaseFrame = true;
        }

        /// <summary>
        /// Sets the heading vectors without stamping; FindBaseFrameRotation_ag, which must follow,
        /// does the stamping.
        /// </summary>
        public void InitBaseFrameFwdAndUp(Vector3 fwd_wld, Vector3 up_wld, int frm) {
            baseFrameFwd_wld = fwd_wld;
            baseFrameUp_wld = up_wld;
        }
        public void InitBaseFrameFwdAndUp(Vector3 fwd_wld, Vector3 up_wld, IPerBrainCalcApparentGravity brainFuncs, int frm) {
            baseFrameFwd_wld = fwd_wld;
            baseFrameUp_wld = up_wld;
        }

        /// <summary>
        /// Moves fwd and up into the gravity frame, flattens fwd to the horizontal plane and snaps
        /// up to the vertical axis, lets the brain turn fwd, then moves both back to the
        /// apparent-gravity frame. Example with an identity rotation: fwd (1,0.5,0) becomes (1,0,0)
        /// and up (0.2,0.9,0) becomes (0,1,0).
        /// </summary>
        public Quaternion FindBaseFrameRotation_ag(IPerBrainCalcApparentGravity brainFuncs, bool shouldIncrementBaseFrameFwd, int frm) {
            Quaternion grav2ag = Quaternion.Inverse(apparentGravUp2gravUp_wld);
            Vector3 baseFrameFwdInGrav_wld = grav2ag * baseFrameFwd_wld;
            Vector3 baseFrameUpInGrav_wld = grav2ag * baseFrameUp_wld;
            {
                // special case, if we haven't initialized base frame yet, just use whatever we currently are fwd pointing in
                if (baseFrameFwdInGrav_wld.x == 0 && baseFrameFwdInGrav_wld.z == 0) {
                    baseFrameFwdInGrav_wld = grav2ag * baseFrameFwd_wld;
                }

                // Needs a horizontal part in the gravity frame; a purely vertical fwd flattens to
                // zero and Normalize leaves it zero.
                baseFrameFwdInGrav_wld.y = 0;
                baseFrameFwdInGrav_wld.Normalize();
                if (brainFuncs != null && shouldIncrementBaseFrameFwd) {
                    baseFrameFwdInGrav_wld = brainFuncs.OnUpdateAgFrame_UpdateBaseFrameForward_ag_2_1(apparentGravUp2gravUp_wld, baseFrameFwdInGrav_wld);
                }
                // Up keeps only its vertical sign, becoming (0,1,0) or (0,-1,0), or zero if it had
                // no vertical part.
                baseFrameUpInGrav_wld.x = baseFrameUpInGrav_wld.z = 0;
                baseFrameUpInGrav_wld.Normalize();

                Vector3 baseFrameFwd_ag = apparentGravUp2gravUp_wld * baseFrameFwdInGrav_wld;
                Vector3 baseFrameUp_ag = apparentGravUp2gravUp_wld * baseFrameUpInGrav_wld;

                Quaternion baseFrameRot_grav = Quaternion.LookRotation(baseFrameFwdInGrav_wld, Vector3.up);
                Quaternion baseFrameRot_ag = Quaternion.LookRotation(baseFrameFwd_ag, baseFrameUp_ag);

                // Stores the apparent-gravity-frame vectors and the gravity-frame rotation, while
                // the caller receives the apparent-gravity-frame rotation.
                SetBaseFrameVals(baseFrameFwd_ag, baseFrameUp_ag, baseFrameRot_grav, frm);
                return baseFrameRot_ag;
            }
        }

        public Transform GetTransform() {
            return transform;
        }

        /// <summary>
        /// True only for records created as freefall; colliders without a rigidbody share that
        /// record, so IsFreefallGround also checks the hit collider.
        /// </summary>
        internal bool _IsFreefallGround() {
            return isFreefall;
        }

        /// <summary>
        /// Red shows the base frame at the pivot, yellow the forward and up of the
        /// gravity-to-apparent-gravity rotation, green the apparent gravity scaled by strength;
        /// small offsets keep the rays apart.
        /// </summary>
        public void DoDrawGizmos(Vector3 pivot_wld, float alphaGizmoTransp) {
            Gizmos.color = new Color(1, 0, 0, alphaGizmoTransp);
            Gizmos.DrawWireSphere(pivot_wld, .05f);
            Gizmos.DrawRay(pivot_wld, baseFrameFwd_wld);
            Gizmos.DrawRay(pivot_wld, baseFrameUp_wld);
            Gizmos.color = new Color(1, 1, 0, alphaGizmoTransp);
            Quaternion ground2world = apparentGravUp2gravUp_wld;
            Gizmos.DrawRay(pivot_wld + Vector3.one * .05f, ground2world * Vector3.forward);
            Gizmos.DrawRay(pivot_wld + Vector3.one * .05f, ground2world * Vector3.up);
            Gizmos.color = new Color(0, 1, 0, alphaGizmoTransp);
            Gizmos.DrawRay(pivot_wld + Vector3.one * 0.1f, groundApparentGravityDir_wld * this.groundApparentGravityStrength);
        }

        /// <summary>
        /// Copies every field, including the rigidbody and transform references, so targ ends up
        /// describing the same ground.
        /// </summary>
        internal void CopyTo(CalcedGroundDynamicsData targ) {
            targ.apparentGravUp2gravUp_wld = apparentGravUp2gravUp_wld;
            targ.baseFrameFwd_wld = baseFrameFwd_wld;
            targ.baseFrameRot_ag = baseFrameRot_ag;
            targ.baseFrameUp_wld = baseFrameUp_wld;
            targ.frameCalcedApparentGravityStamp = frameCalcedApparentGravityStamp;
            targ.frameCalcedBaseFrameStamp = frameCalcedBaseFrameStamp;
            targ.groundAcceleration_wld = groundAcceleration_wld;
            targ.groundApparentGravityDir_wld = groundApparentGravityDir_wld;
            targ.groundApparentGravityStrength = groundApparentGravityStrength;
            targ.groundJerk_wld = groundJerk_wld;
            targ.groundVelocity_wld = groundVelocity_wld;
            targ.rigidbody = rigidbody;
            targ.isFreefall = isFreefall;
            targ.transform = transform;
        }
    }

    /// <summary>
    /// Clear rebuilds the list with just the freefall entry, so the same freefall object is kept
    /// across frames.
    /// </summary>
    public class GroundDataSet {
        // 0 is always gonna be freefall
        public List<RigidBodyGroundData> groundData;
        public RigidBodyGroundData freefallGroundData;

        public GroundDataSet(CalcedGroundDynamicsData freefallCalcedData) {
            groundData = new List<RigidBodyGroundData>();
            freefallGroundData = new RigidBodyGroundData(freefallCalcedData);
            groundData.Add(freefallGroundData);
        }

        internal void Clear() {
            groundData.Clear();
            groundData.Add(freefallGroundData);
        }
    }



    /// <summary>
    /// Creates the shared freefall and prediction records, seeds the persistent list with freefall
    /// and builds the effector array with the hips in slot 0; the loop skips Pelvis-role entries
    /// because slot 0 already holds the hips.
    /// </summary>
    public void Init(MultiBodyBodyPartMass hips, List<MultiBodyBodyPartMass> effectorsWeMeasureHeightFor, ObservationsDataSO.ObservationData modelDims, float hipsColliderMinDimension) {
        freefallCalcedDynamicsData = new CalcedGroundDynamicsData(null, true);
        projectilePredictionHitGroundData = new CalcedGroundDynamicsData(null, false);
        this.freefallRayHit = new RaycastHit();
        distinctGroundDirs = new HashSet<Vector3>();

        persistantCalcedGroundDatas = new List<CalcedGroundDynamicsData>();
        persistantCalcedGroundDatas.Add(freefallCalcedDynamicsData);

        // Counts the hips once. Example: a list of 4 that includes the hips gives 4 slots; 4
        // without the hips gives 5.
        int allEffectorGroundsLength = effectorsWeMeasureHeightFor.Contains(hips) ? effectorsWeMeasureHeightFor.Count : effectorsWeMeasureHeightFor.Count + 1;

        this.allEffectorGrounds = new EffectorGround[allEffectorGroundsLength];
        allEffectorGrounds[0] = new EffectorGround(hips, freefallCalcedDynamicsData) {
            effector = hips
        };
        int index = 1;
        for (int i = 0; i < effectorsWeMeasureHeightFor.Count; i++) {
            if (effectorsWeMeasureHeightFor[i].role == ReferenceBodyPartMass.Role.Pelvis) {
                continue; // we set once above.
            }
            EffectorGround effGrn = new EffectorGround(effectorsWeMeasureHeightFor[i], freefallCalcedDynamicsData);
            this.allEffectorGrounds[index] = effGrn;
            index++;
        }

        float uniformCapsuleRadius = modelDims.capsuleRadius;

        this.projectilePredictor = new ProjectileCapsulePredictor(1.5f, hipsColliderMinDimension * .95f, uniformCapsuleRadius, uniformCapsuleRadius * 1.5f, modelDims.capsuleHeightStand);
    }

    /// <summary>
    /// Reused buffers for every call; physics queries fill at most 128 results and drop the rest.
    /// </summary>
    Collider[] groundCollidersToConsider = new Collider[128];
    RaycastHit[] sphereCastHits = new RaycastHit[128];
    /// <summary>
    /// Linear search by reference; null when the part is not tracked.
    /// </summary>
    public EffectorGround GetEffectorGroundForBodyPart(MultiBodyBodyPartMass bp, int frm) {
        for (int i = 0; i < allEffectorGrounds.Length; i++) {
            if (allEffectorGrounds[i].effector == bp) {
                return allEffectorGrounds[i];
            }
        }
        return null;
    }
    public EffectorGround[] GetAllEffectorGrounds(int frm) {
        return allEffectorGrounds;
    }

    /// <summary>
    /// Drops every persistent record, freefall included; the next ground calculation re-adds
    /// freefall when the list is empty, and each effector set falls back to its freefall entry.
    /// </summary>
    public void Clear() {
        persistantCalcedGroundDatas.Clear();
        for (int i = 0; i < allEffectorGrounds.Length; i++) {
            allEffectorGrounds[i].groundData.Clear();
        }
    }

    /// <summary>
    /// Open air only: the freefall record with no collider hit. A collider without a rigidbody also
    /// maps to the freefall record but leaves its collider in rayHit, so it reads as ground.
    /// </summary>
    public bool IsFreefallGround(RigidBodyGroundData query) {
        if (query.dynamicsData._IsFreefallGround() && query.rayHit.collider == null) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// A null body maps to the shared freefall record, so all colliders without a rigidbody share
    /// it; null is returned when no record exists yet.
    /// </summary>
    CalcedGroundDynamicsData FindInList(List<CalcedGroundDynamicsData> bodies, Rigidbody rb) {
        if (rb == null) {
            return freefallCalcedDynamicsData;
        }
        for (int i = 0; i < bodies.Count; i++) {
            if (bodies[i].rigidbody == rb) {
                return bodies[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Same lookup over one effector's set; a null body maps to its freefall entry.
    /// </summary>
    RigidBodyGroundData FindInList(GroundDataSet bodies, Rigidbody rb) {
        if (rb == null) {
            return bodies.freefallGroundData;
        }
        for (int i = 0; i < bodies.groundData.Count; i++) {
            if (bodies.groundData[i].dynamicsData.rigidbody == rb) {
                return bodies.groundData[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Stamps outData with frm first, which keeps it through the pruning in
    /// CalcAllPossibleGroundsAndPickBest. Bodies with an IRigidbodyAccelerationProvider report
    /// their own apparent gravity, rotation and velocity at the given point; otherwise the global
    /// Gravity is used with a motionless ground.
    /// </summary>
    void CalcGroundVelocityAndApparentGravity(Rigidbody attachedRigidbody, Vector3 hipCenterWld, CalcedGroundDynamicsData outData, int frm) {
        IRigidbodyAccelerationProvider acel = null;

        outData.frameCalcedApparentGravityStamp = frm;
        if (attachedRigidbody != null) {
            acel = (IRigidbodyAccelerationProvider)attachedRigidbody.GetComponent(typeof(IRigidbodyAccelerationProvider));
        }
        if (acel != null) {
            acel.GetApparentGravity(hipCenterWld, frm, out outData.groundApparentGravityDir_wld, out outData.groundApparentGravityStrength, out outData.groundAcceleration_wld, out outData.groundJerk_wld);
            outData.apparentGravUp2gravUp_wld = acel.CalculateGravUp2ApparentGravityUpRotation(-outData.groundApparentGravityDir_wld);
            outData.groundVelocity_wld = acel.GetVelocityAtPoint(hipCenterWld, frm);
        } else {
            float seeminglyNonZeroStrength = Gravity.mag;
            if (seeminglyNonZeroStrength > 0.000000000000001f) {
                outData.groundApparentGravityDir_wld = Gravity.down;
                outData.groundApparentGravityStrength = seeminglyNonZeroStrength;
            } else {
                outData.groundApparentGravityDir_wld = Vector3.down;
                outData.groundApparentGravityStrength = 0f;
            }
            outData.apparentGravUp2gravUp_wld = Quaternion.identity;
            outData.groundVelocity_wld = Vector3.zero;
            outData.groundAcceleration_wld = Vector3.zero;
            outData.groundJerk_wld = Vector3.zero;
        }
        // Keeps stored directions unit length, which the direction comparisons in _DoCast and the
        // distinct-direction set rely on.
        outData.groundApparentGravityDir_wld.Normalize();
    }

    public ProjectileCapsulePredictor GetCapsulePredictor() {
        return projectilePredictor;
    }

    /// <summary>
    /// Flips gravity when it points the same way as the hit normal, away from the surface. Example:
    /// gravity (0,-1,0) against a ceiling normal (0,-1,0) gives dot 1, so gravity becomes (0,1,0)
    /// and strength becomes 0, or the negated strength when negative gravity is allowed. Returns
    /// whether it flipped.
    /// </summary>
    bool EnsureApparentGravityPointsTowardGround(ref Vector3 groundApparentGravityDir_wld, ref float groundApparentGravityStrength, bool allowNegativeGravity, Vector3 hintColliderNormalDir_wld) {
        if (Vector3.Dot(groundApparentGravityDir_wld, hintColliderNormalDir_wld) > 0) { // would travel away from ground...
            groundApparentGravityDir_wld = -groundApparentGravityDir_wld;
            if (allowNegativeGravity) {
                groundApparentGravityStrength = -groundApparentGravityStrength;
            } else {
                groundApparentGravityStrength = 0;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Colliders are gathered within 3x castDistance of the hips and each effector's rays are 2x
    /// long. Example: castDistance 0.5 gives an overlap radius of 1.5 and rays of 1.0.
    /// capsulePredictionHitData is null unless the projectile prediction hit a collider this frame.
    /// </summary>
    public virtual void CalcAllPossibleGroundsAndPickBest(RigidBodyGroundData prevBest, IPerBrainCalcApparentGravity brainFuncs, Vector3 hipCenter_wld, float castDistance, Vector3 centerOfMassVelo_wld, Vector3 centerOfMassAngVelo_wld, Vector3 torsoUp_wld, Vector3 torsoFwd_wld,  LayerMask groundLayers, int frm,
        out RigidBodyGroundData newBest, out CalcedGroundDynamicsData capsulePredictionHitData) {
        
        {
            // Always false here, so a flipped gravity is clamped to zero strength instead of going
            // negative.
            bool negativeGravity = false;
            float bigCastDist = castDistance * 3;
            float projectionRadius = castDistance * 2;
            int numGroundCollidersFound = Physics.OverlapSphereNonAlloc(hipCenter_wld, bigCastDist, groundCollidersToConsider, groundLayers);
            RaycastHit projectileColliderPredictionRayHit = new RaycastHit();
            if (numGroundCollidersFound == 0 || brainFuncs.ForceProjectileCapsulePredition()) {
                {
                    projectilePredictor.WalkCurveDoingCasts(Gravity.down, torsoUp_wld, torsoFwd_wld, hipCenter_wld, centerOfMassVelo_wld, Gravity.ProjectOn2DPlane(centerOfMassVelo_wld), centerOfMassAngVelo_wld, 1.5f, groundLayers, frm, "ObsJumpCalcingJumpPrediction", 3);
                    // A predicted hit's collider is appended to the overlap results unless already
                    // present, but only while the buffer has room; with a full buffer the hit is
                    // not read and no prediction data is produced.
                    if (projectilePredictor.reasonForCastEnd == ProjectileCapsulePredictor.ReasonForCastEnd.hit) {
                        // check if we've already registered a ground, if we have not, register it manually and pretend it was gotten from phys.overlapsphere
                        if (numGroundCollidersFound < groundCollidersToConsider.Length) {
                            bool foundProjColliderInList = false;
                            {
                                projectilePredictor.GetGroundHit(out projectileColliderPredictionRayHit, frm);
                            }
                            for (int i = 0; i < numGroundCollidersFound; i++) {
                                if (groundCollidersToConsider[i] == projectileColliderPredictionRayHit.collider) {
                                    foundProjColliderInList = true;
                                    continue;
                                }
                            }
                            if (!foundProjColliderInList) {
                                groundCollidersToConsider[numGroundCollidersFound] = projectileColliderPredictionRayHit.collider;
                                numGroundCollidersFound++;
                            }
                        }
                    }
                }
            }
            {
                // Freefall is refreshed first so it carries this frame's stamp and survives the
                // pruning below; Clear may have emptied the list, hence the re-add.
                CalcGroundVelocityAndApparentGravity(null, hipCenter_wld, freefallCalcedDynamicsData, frm);
                if (persistantCalcedGroundDatas.Count == 0) {
                    persistantCalcedGroundDatas.Add(freefallCalcedDynamicsData);
                }
                // Colliders sharing a rigidbody, or having none, resolve to the same record, which
                // is simply recomputed.
                for (int i = 0; i < numGroundCollidersFound; i++) {
                    Collider col = groundCollidersToConsider[i];
                    Rigidbody rb = col.attachedRigidbody;
                    CalcedGroundDynamicsData tmp = FindInList(persistantCalcedGroundDatas, rb);
                    if (tmp == null) {
                        tmp = new CalcedGroundDynamicsData(rb, false);
                        persistantCalcedGroundDatas.Add(tmp);
                    }
                    CalcGroundVelocityAndApparentGravity(rb, hipCenter_wld, tmp, frm);
                }
                // Walks backwards so RemoveAt skips nothing; records for bodies no longer in range
                // are dropped here.
                for (int i = persistantCalcedGroundDatas.Count - 1; i >= 0; i--) {
                    if (persistantCalcedGroundDatas[i].frameCalcedApparentGravityStamp != frm) {
                        persistantCalcedGroundDatas.RemoveAt(i);
                    }
                }
                if (projectileColliderPredictionRayHit.collider != null) {
                    var predictedLanding_wld = projectilePredictor.GetPredictedLandingCapsuleCenter(frm);
                    // Rebound every frame to the hit body and evaluated at the predicted landing
                    // capsule center instead of the hips.
                    projectilePredictionHitGroundData.SetRigidbody(projectileColliderPredictionRayHit.rigidbody, projectileColliderPredictionRayHit.rigidbody == null);
                    CalcGroundVelocityAndApparentGravity(projectileColliderPredictionRayHit.rigidbody, predictedLanding_wld, projectilePredictionHitGroundData, frm);
                }
            }

            // Each effector casts from the world-space center of its collider bounds;
            // projectionRadius becomes its ray length.
            for (int j = 0; j < allEffectorGrounds.Length; j++) {
                var eff = allEffectorGrounds[j];
                var punctPoint_wld = eff.effector.transform.TransformPoint(eff.effector.myColliderBoundsCenter_local);

                FindGroundsForEffector(negativeGravity, brainFuncs, allEffectorGrounds[j], punctPoint_wld, hipCenter_wld, projectionRadius, numGroundCollidersFound, groundLayers, frm);
            }

            if (projectileColliderPredictionRayHit.collider != null && projectilePredictionHitGroundData != null) {
                capsulePredictionHitData = projectilePredictionHitGroundData;
            } else {
                capsulePredictionHitData = null;
            }
        }

        // Runs after every effector has picked its own ground, since the brain chooses among those
        // picks.
        newBest = brainFuncs.OnUpdateAgFrame_ChooseBestGroundDataFromEffectorDatas_1_1(allEffectorGrounds);
    }

    /// <summary>
    /// Resets existing entries to a far pivot, places freefall one ray length below the hips, then
    /// casts along and against each distinct apparent gravity direction; entries no ray touched are
    /// dropped afterwards, freefall excepted. Returns whether any ray hit.
    /// </summary>
    bool FindGroundsForEffector(bool allowNegativeGravity, IPerBrainCalcApparentGravity brainFuncs, EffectorGround effectorGround, Vector3 castPoint_wld, Vector3 hipCenter_wld, float bigCastDist, int numOverlapColliders, LayerMask groundLayers, int frm) {
        effectorGround.castPoint_wld = castPoint_wld;
        var groundData = effectorGround.groundData;
        groundData.freefallGroundData.rayHit = freefallRayHit;

        HashSet<RigidBodyGroundData> foundRigidBodyGroundDatas = new HashSet<RigidBodyGroundData>();
        {
            distinctGroundDirs.Clear();
            // With nothing in range the set is reduced to freefall at once.
            if (numOverlapColliders == 0) {
                groundData.Clear();
            }

            bool foundGround = false;
            RigidBodyGroundData foundData;

            // Freefall gets a pivot distance of bigCastDist, untouched entries four times that,
            // and hits are clamped below bigCastDist. Example: bigCastDist 2 gives freefall 2,
            // stale entries 8 and any hit at most 1.9999, so a hit beats freefall under a
            // closest-pivot rule.
            var pivotFallbackLowestPos = (hipCenter_wld + Vector3.down * bigCastDist * 4);
            for (int i = 0; i < groundData.groundData.Count; i++) {
                groundData.groundData[i].pivot_wld = pivotFallbackLowestPos;
                groundData.groundData[i].pivotDistHipsToPivot = (bigCastDist * 4);
            }
            {
                groundData.freefallGroundData.SetPivotAndHit(hipCenter_wld + Gravity.down * bigCastDist, bigCastDist, ref this.freefallRayHit, debugContextString, frm);
            }
            foundGround = false;
            // Each distinct direction is cast both ways; _DoCast only accepts hits whose ground's
            // apparent gravity matches the cast direction.
            for (int i = 0; i < persistantCalcedGroundDatas.Count; i++) {
                var eldestApparentGravDir = persistantCalcedGroundDatas[i].groundApparentGravityDir_wld;
                if (!distinctGroundDirs.Contains(eldestApparentGravDir)) {
                    distinctGroundDirs.Add(eldestApparentGravDir);

                    foundGround |= _DoCast(allowNegativeGravity, groundData, foundRigidBodyGroundDatas, hipCenter_wld, castPoint_wld, eldestApparentGravDir, bigCastDist, groundLayers, frm);
                    foundGround |= _DoCast(allowNegativeGravity, groundData, foundRigidBodyGroundDatas, hipCenter_wld, castPoint_wld, -eldestApparentGravDir, bigCastDist, groundLayers, frm);
                }
            }

            // we do this at the end since we want some continuity and less popsing when an effector e.g. runs off a cliff.

            for (int i = groundData.groundData.Count - 1; i >= 1; i--) {
                if (!foundRigidBodyGroundDatas.Contains(groundData.groundData[i])) {
                    // don't remove freefall.
                    groundData.groundData.RemoveAt(i);
                }
            }

            // The brain chooses from the pruned set; SetBestGround gets bigCastDist for its no-hit
            // fallback.
            foundData = brainFuncs.OnUpdateAgFrame_ChooseBestGroundDataForEffector_1_0(effectorGround.groundData);
            effectorGround.SetBestGround(foundData, foundGround, bigCastDist, castPoint_wld);
            return foundGround;
        }
    }


    /// <summary>
    /// Casts one ray of length bigCastDist along gravDir and keeps hits whose ground's apparent
    /// gravity matches that direction under Unity's approximate Vector3 ==. Accepted hits may flip
    /// the shared gravity record, get or create the effector's entry for that body and tighten its
    /// pivot. Returns true when at least one hit was accepted.
    /// </summary>
    bool _DoCast(bool allowNegativeGravity, GroundDataSet groundDataList, HashSet<RigidBodyGroundData> foundRigidBodyGroundDatas, Vector3 hipCenter_wld, Vector3 castPoint_wld, Vector3 gravDir_wld, float bigCastDist, LayerMask groundLayers, int frm) {
        bool ret = false;
        var freeFallCastResult = sphereCastHits;
        int numFreefallColliders = Physics.RaycastNonAlloc(castPoint_wld, gravDir_wld, freeFallCastResult, bigCastDist, groundLayers);
        for (int castID = 0; castID < numFreefallColliders; castID++) {
            ref var v = ref freeFallCastResult[castID];
            // Colliders without a rigidbody resolve to the freefall record; a body with no record,
            // one not gathered by the overlap query, is skipped.
            CalcedGroundDynamicsData dataInList = FindInList(persistantCalcedGroundDatas, v.collider.attachedRigidbody);

            if (dataInList != null && dataInList.groundApparentGravityDir_wld == gravDir_wld) {
                Vector3 localCopy_apparentGravity = dataInList.groundApparentGravityDir_wld;
                float localCopy_apparentGravityStrength = dataInList.groundApparentGravityStrength;
                EnsureApparentGravityPointsTowardGround(ref localCopy_apparentGravity, ref localCopy_apparentGravityStrength, allowNegativeGravity, v.normal);

                // With negative gravity disallowed a flip yields strength 0 and passes; with it
                // allowed a flipped positive strength turns negative and the hit is skipped.
                // Accepted values are written back to the shared record, so later effectors see
                // the flipped direction.
                if (localCopy_apparentGravityStrength >= 0) {
                    dataInList.groundApparentGravityDir_wld = localCopy_apparentGravity;
                    dataInList.groundApparentGravityStrength = localCopy_apparentGravityStrength;
                    RigidBodyGroundData tmpDataForEffector = FindInList(groundDataList, v.collider.attachedRigidbody);
                    if (tmpDataForEffector == null) {
                        tmpDataForEffector = new RigidBodyGroundData(dataInList);
                        groundDataList.groundData.Add(tmpDataForEffector);
                    }

                    // The first hit on a body this frame resets its entry to the far pivot so
                    // stale pivots from earlier frames cannot win.
                    if (!foundRigidBodyGroundDatas.Contains(tmpDataForEffector)) { // init new data for the dataset
                        float pivotDistToHips = bigCastDist * 4;
                        Vector3 pivot_wld = (hipCenter_wld + gravDir_wld * pivotDistToHips);
                        tmpDataForEffector.SetPivotAndHit(pivot_wld, pivotDistToHips, ref v, debugContextString, frm);
                        foundRigidBodyGroundDatas.Add(tmpDataForEffector);
                    }

                    {
                        // v.distance seems off by how far above the ground the hips/effector is

                        float newPivotDist = Vector3.Distance(hipCenter_wld, v.point);
                        // Measured from the hips, not the cast point, so pivots of different
                        // effectors share one scale; the clamp keeps every hit just under the
                        // freefall distance. Example: bigCastDist 2 and a hit 2.3 from the hips
                        // give 1.9999.
                        newPivotDist = Mathf.Clamp(newPivotDist, 0, bigCastDist - 0.0001f);

                        // Placed from the hips along the record's apparent gravity as just
                        // written, at the hit's distance.
                        Vector3 newPivot_wld = (hipCenter_wld + dataInList.groundApparentGravityDir_wld * newPivotDist);
                        tmpDataForEffector.UpdatePivotIfBetter(newPivotDist, newPivot_wld, ref v, frm);

                        ret = true;
                    }
                }
            }

        }
        return ret;
    }

    /// <summary>
    /// If the chosen ground's frame was not computed on the previous frame, as on a new ground or
    /// after a gap, the brain supplies a fresh forward and the new-ground callback fires once the
    /// rotation is rebuilt. A second call in the same frame also counts as new, since the stamp
    /// then equals frm.
    /// </summary>
    public void CalcBaseFrame(InertialReferenceFrame apparentGravityFrame, Vector3 apparentGravityUp_wld, RigidBodyGroundData bestRigidbody, RigidBodyGroundData prevBest, bool shouldIncrementBaseFrameFwd, IPerBrainCalcApparentGravity brainFuncs, int frm) {
        // re-init if needed
        bool calcNewBaseFrm = false;
        if (bestRigidbody.dynamicsData.frameCalcedBaseFrameStamp != (frm - 1)) {
            calcNewBaseFrm = true;
            Vector3 fwd = brainFuncs.OnUpdateAgFrame_InitBaseFrmFwdOnNewGround_wld_2_0(apparentGravityFrame, bestRigidbody, prevBest, frm);
            bestRigidbody.dynamicsData.InitBaseFrameFwdAndUp(fwd, apparentGravityUp_wld, brainFuncs, frm);
        }
        // Always runs, stamping the frame with frm so next frame's check passes.
        bestRigidbody.dynamicsData.FindBaseFrameRotation_ag(brainFuncs, shouldIncrementBaseFrameFwd, frm);

        if (calcNewBaseFrm) {
            brainFuncs.OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(apparentGravityFrame);
        }
    }

    /// <summary>
    /// Returns the entry with the smallest pivot distance; the strict &lt; keeps the earliest on
    /// ties, so freefall at index 0 wins a tie. Example: freefall 2.0 and a ground at 1.2 picks the
    /// ground.
    /// </summary>
    public static RigidBodyGroundData ChooseBestGroundDataForEffector_Closest_1_0(GroundDataSet groundDatas) {
        if (groundDatas.groundData.Count == 0) {
            return groundDatas.freefallGroundData;
        }
        float bestWeighting = float.MaxValue;
        RigidBodyGroundData foundData = null;
        for (int i = 0; i < groundDatas.groundData.Count; i++) {
            var v = groundDatas.groundData[i];
            float weighting = v.pivotDistHipsToPivot; // relies on pivot being set for each ground. 
            if (weighting < bestWeighting) {
                bestWeighting = weighting;
                foundData = v;
            }
        }
        return foundData;
    }

    /// <summary>
    /// Picks the effector whose chosen ground has the smallest pivot distance; all are measured
    /// from the hips, so they compare directly. Returns null for an empty array, and every effector
    /// needs a bestGroundData already.
    /// </summary>
    public static RigidBodyGroundData ChooseBestGroundDataFromEffectorDatas_Closest_1_1(EffectorGround[] effectorDatas) {

        float bestWeighting = float.MaxValue;
        RigidBodyGroundData foundData = null;
        for (int i = 0; i < effectorDatas.Length; i++) {
            var v = effectorDatas[i];
            float weighting = v.bestGroundData.pivotDistHipsToPivot; // relies on pivot being set for each ground. 
            if (weighting < bestWeighting) {
                bestWeighting = weighting;
                foundData = v.bestGroundData;
            }
        }
        return foundData;
    }



    /// <summary>
    /// Does nothing until Init has built the effector array.
    /// </summary>
    public void DoDrawGizmos(float a) {
        if (allEffectorGrounds == null) {
            return;
        }
        for (int i = 0; i < allEffectorGrounds.Length; i++) {
            allEffectorGrounds[i].DoDrawGizmos(a);
        }
    }

}
