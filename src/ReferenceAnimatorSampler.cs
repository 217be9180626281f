/*
 * Keeps a reference animation rig lined up with a physics-driven model so their poses can be
 * compared for an imitation reward. In PoseRefClipAndCalcImitationReward the animation is posed at
 * a normalized time, then the root and pelvis are moved onto the target hips. A ground raycast
 * under the pelvis gives the base-frame pivot and heading, per-part pelvis-frame values are copied
 * from each ReferenceBodyPartMass, and PoseRewardsExponential scores the result into RewardData.
 * _Init must run first: it sizes the per-part arrays, builds the COM helpers, and creates
 * poseRewards only when given a rewarder. Editor context-menu methods wire parts to the model by
 * name and copy poses in either direction by index. The nested RewardData collects named weighted
 * subtotals for each step and keeps per-name running sums for the episode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ReferenceAnimatorSampler : MonoBehaviour
{
    [HideInInspector]
    public ReferenceTimeRemapperSimpleOneCycle timeRemapper;
    /// <summary>
    /// Receives every raw score and reward written by RewardImitation through the comparison's out
    /// parameters.
    /// </summary>
    public RewardData rewardData;
    /// <summary>
    /// Rotated to the heading and shifted by the pelvis offset in AlignSingleReferenceRig;
    /// GetBaseHeading reads its flattened forward.
    /// </summary>
    public Transform rootAnim;
    DoAnimation   _doAnimation;
    public      float    pelvisAligmentPosYSlop = 0.15f;
    /// <summary>
    /// Its frame converts stored pelvis-frame velocities to world space, and its position is the
    /// origin of the base-pivot raycast.
    /// </summary>
    public    Transform animRigBasePelvis;
    public    bool      doDrawGizmos           = true;
    public PhysicsUtils.Axis pelvisAxisUp;
    public PhysicsUtils.Axis pelvisAxisForward = PhysicsUtils.Axis.forward;
    public PhysicsUtils.Axis headAxisUp;
    public PhysicsUtils.Axis headAxisForward = PhysicsUtils.Axis.forward;
    /// <summary>
    /// Each of these stamps holds the last frame passed to its method and stays -2 until the first
    /// call.
    /// </summary>
    int                    frameCalculateBaseFramePivotWasCalled = -2;
    public int frameCalculateImitationRewardWasCalled = -2;
    int                    frameCalculateFeaturesWasCalled       = -2;
    /// <summary>
    /// //Features
    /// </summary>
    [HideInInspector]
    public Vector3 velocity_baseFrm;
    [HideInInspector]
    public Vector3 angularVelocity_baseFrm;
    [HideInInspector]
    public Vector3 centerOfMass_wldFrm;
    /// <summary>
    /// Transforms of bodyPartMasses, in the same order and built alongside them by WireUpBug or
    /// GetBodyPartMasses.
    /// </summary>
    public Transform[]                         myBones;
    /// <summary>
    /// Index i must name the same part as physicsModel.bodyPartMasses[i], since the pose-copy
    /// methods walk both arrays in parallel.
    /// </summary>
    public ReferenceBodyPartMass[] bodyPartMasses;
    /// <summary>
    /// The subset of bodyPartMasses flagged isEndEffector, rebuilt by _Init.
    /// </summary>
    public ReferenceBodyPartMass[] effectors;
    /// <summary>
    /// One "COM" child per part that has a twin, sitting at the twin Rigidbody's centre of mass; an
    /// entry stays null when its part has no twin.
    /// </summary>
    public Transform[]                         rbCOM;
    [HideInInspector]
    public Vector3[]    position_comPelvisFrm;
    [HideInInspector]
    public Quaternion[] rotation_comPelvisFrm;
    [HideInInspector]
    public Vector3[]    velocity_comPelvisFrm;
    [HideInInspector]
    public Vector3[]    angularVelocity_comPelvisFrm;
    [HideInInspector]
    public DebugCalcData[] dbg_rot;
    [HideInInspector]
    public DebugCalcData[] dbg_vel;
    [HideInInspector]
    public Vector3    startPosition;
    [HideInInspector]
    public Quaternion startRotation;
    /// <summary>
    /// Supplies the body list for WireUpBug and the RewardPoseMask for _Init; it is also the source
    /// or target of the pose copies.
    /// </summary>
    public MapMultiBodyBaseToRefModel physicsModel;
    /// <summary>
    /// Null until _Init runs with a non-null rewarder; RewardImitation dereferences it.
    /// </summary>
    public PoseRewardsExponential poseRewards;
    
    [HideInInspector]
    public Vector3    baseFrmPivot;
    [HideInInspector]
    public Quaternion baseFrmRot;
    /// <summary>
    /// _Init returns early once this is set, so effectors, the per-part arrays and the COM
    /// transforms are built only once per instance, unless a rewarder comes after an Init
    /// without one.
    /// </summary>
    bool initialized;
    public float maxVelDist;
    public float maxAngVelDeist;

    /// <summary>
    /// Chooses how AlignSingleReferenceRig matches the pelvis to the target. Full copies its
    /// rotation, 2D-flat copies only the twist about up, and PosYto0 leaves the rotation and sets
    /// the root height from the ground.
    /// </summary>
    public enum PelvisAlignmentConstraintWhenAlignForCompare
    {
        alignPositionAndRotationFull,
        alignPosXZandRotation2Dflat,
        alignPosYto0,
    }
    public void Awake()
    {
        // Recorded before anything moves the rig, so AgentReset returns to the spawn pose.
        startPosition = transform.position;
        startRotation = transform.rotation;
        _doAnimation  = GetComponent<DoAnimation>();
    }

    public void Start()
    {
        // Init is passed a null rewarder here, so poseRewards is not created on this path; a later
        // Init call with a rewarder creates it.
        if (_doAnimation.doAnimate)
        {
            Init(null);
            
        }
    }

    public void Validate(LayerMask groundLayers ,LayerMask footLayers)
    {
        // Only the Validate call on each body part mass has an effect here; it needs
        // bodyPartMasses to be assigned.
        var colliders = GetComponentsInChildren<Collider>();
        var trans = GetComponentsInChildren<Transform>();
        foreach (var t in trans)
        {
            int layer = t.gameObject.layer;
        }

        colliders           = GetComponentsInChildren<Collider>();
        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            bodyPartMasses[i].Validate();
        }
    }
    [ContextMenu("Init")]
    public void Init(RewarderSimpleComponent rewarder)
    {
       // Thin wrapper over _Init with the same guard rules.
       _Init(rewarder);
    }

    public DoAnimation GetDoAnimation()
    {
        // Looked up lazily, so this works even before Awake has cached the component.
        if (_doAnimation == null)
        {
            _doAnimation = GetComponent<DoAnimation>();
        }
        return _doAnimation;
    }
    public void AgentReset(int frame,RewarderSimpleComponent.Debugging debugData)
    {
        // Restores the spawn pose from Awake and rewinds the animation to the given frame.
        transform.position = startPosition;
        transform.rotation = startRotation;
        _doAnimation.Reset(frame);

    }
    
    public      void _Init(RewarderSimpleComponent rewarder)
    {
        // A first call without a rewarder, followed by one with a rewarder, passes this guard
        // again. That second pass rebuilds effectors and the per-part arrays and creates
        // poseRewards.
        if (initialized && (rewarder == null || poseRewards != null))
        {
            return;
        }
        _doAnimation = GetComponent<DoAnimation>();
        timeRemapper.Init(_doAnimation.CreateAnimPoser());
        int   effectorCount   = 0;
        
        var   effectorBuilder = new List<ReferenceBodyPartMass>();

        // Keeps hierarchy order, so effectors lists the flagged parts in the same order as
        // bodyPartMasses.
        for (int k = 0; k < bodyPartMasses.Length; k++)
        {
            if (bodyPartMasses[k].isEndEffector)
            {
                effectorCount++;
                effectorBuilder.Add(bodyPartMasses[k]);
            }
        }

        effectors = effectorBuilder.ToArray();

        // Fresh arrays each time the guard is passed, so earlier contents are discarded.
        dbg_rot                      = new DebugCalcData[bodyPartMasses.Length];
        dbg_vel                      = new DebugCalcData[bodyPartMasses.Length];
        position_comPelvisFrm        = new Vector3[bodyPartMasses.Length];
        rotation_comPelvisFrm        = new Quaternion[bodyPartMasses.Length];
        velocity_comPelvisFrm        = new Vector3[bodyPartMasses.Length];
        angularVelocity_comPelvisFrm = new Vector3[bodyPartMasses.Length];
        // physicsModel must be assigned before init, because the mask is read from it.
        var mask = physicsModel.GetComponent<RewardPoseMask>();

        if (rewarder != null)
            poseRewards = new PoseRewardsExponential(this, mask);

        // Helpers are rebuilt only when missing or of the wrong count, so a repeat init with the
        // same part count reuses them rather than adding more children.
        if (rbCOM == null || rbCOM.Length != bodyPartMasses.Length)
        {
            rbCOM = new Transform[bodyPartMasses.Length];
            for (int k = 0; k < bodyPartMasses.Length; k++)
            {
                if (bodyPartMasses[k].twin != null)
                {
                    var rbP = bodyPartMasses[k].twin.GetComponent<Rigidbody>();
                    var nxt = new GameObject("COM");
                    nxt.layer = LayerMask.NameToLayer("Player");
                    rbCOM[k] = nxt.transform;
                    rbCOM[k].parent                      = bodyPartMasses[k].transform;
                    nxt.transform.localRotation = Quaternion.identity;
                    // Rigidbody.centerOfMass is an offset in the twin's local space; the same
                    // local offset under the reference part marks the matching point on the
                    // animated bone.
                    nxt.transform.localPosition = rbP.centerOfMass;
                }
            }
        }

        initialized = true;
        
    }

    public float RewardImitation(PoseRewardsExpConstants.ConstantsSet poseRewardsConstants, int frm)
    {
        // Features are refreshed first so the comparison sees this frame's pose. poseRewards must
        // exist, which needs an _Init call with a rewarder.
        CollectAndCalculateFeatures(frm);
        var constants = poseRewardsConstants;
        rewardData.imitationAgregate = poseRewards
            .CompareWithReferenceReward(frm,constants,  out rewardData.rotScore, out rewardData.velAngScore
                , out rewardData.effectorScore, out rewardData.poseReward01,out rewardData.velReward01, out rewardData.effectorReward01, out rewardData.comScore, out rewardData.comReward01);
        // The stamp is written only after the comparison returns.
        frameCalculateImitationRewardWasCalled = frm;
        return rewardData.imitationAgregate;
    }

    public void PoseRefClipAndCalcImitationReward(PoseRewardsExpConstants.ConstantsSet poseRewardsConstants, 
        float poseNormalizedTime, Transform targetRigHips, Vector3 goalReferenceHeading_wld 
        , Vector3 apparentGravityDown,LayerMask groundLayers,int frameCounter,PelvisAlignmentConstraintWhenAlignForCompare alignmentConstraint,Vector3 depenetrationOffset,bool doAlignHipPositionY=true)
    {
        // The bones must be posed before alignment, because alignment measures the pelvis where
        // the animation put it.
        GetDoAnimation().PoseNormalizedTime(poseNormalizedTime,frameCounter);
        
      
        // Alignment already ends by computing the base frame; the call below runs it again on the
        // final pose.
        AlignSingleReferenceRig(frameCounter, groundLayers, targetRigHips, goalReferenceHeading_wld
        ,apparentGravityDown,alignmentConstraint,depenetrationOffset,doAlignHipPositionY);
        

   
        CalculateBaseFramePivotAndRotation(groundLayers, apparentGravityDown, frameCounter);
       
        // RewardImitation also calls CollectAndCalculateFeatures, so features are gathered twice
        // per call with the same frame number.
        CollectAndCalculateFeatures(frameCounter);
        RewardImitation(poseRewardsConstants, frameCounter);
        
    }
    
    public void AlignSingleReferenceRig(int frm, LayerMask groundLayers
        , Transform targetRig, Vector3 heading
        , Vector3 apparentGravityDown_wld,PelvisAlignmentConstraintWhenAlignForCompare alignmentConstraint,Vector3 depenetrationOffset,bool doAlignHipPositionY=true
         
        )
    {
        // The root faces the heading with up opposite to gravity; a heading parallel to gravity
        // leaves LookRotation without a defined result.
        rootAnim.rotation = Quaternion.LookRotation(heading, -apparentGravityDown_wld);
        
        if (alignmentConstraint == PelvisAlignmentConstraintWhenAlignForCompare.alignPositionAndRotationFull)
        {
            // World rotation is copied outright, so the pelvis takes the target's tilt as well as
            // its heading.
            animRigBasePelvis.rotation = targetRig.rotation;

        } 
        else if (alignmentConstraint == PelvisAlignmentConstraintWhenAlignForCompare.alignPosXZandRotation2Dflat)
        {
            // Only the twist about the up axis is applied, so the pelvis turns to the target's yaw
            // but keeps its own pitch and roll.
            var diffRot = QuaternionUtils.FindQuaternionDifference_0_180(targetRig.rotation
                , animRigBasePelvis.rotation);

              QuaternionUtils.SwingTwistDecomposition(diffRot, -apparentGravityDown_wld,out var swingx,out var twist);
                
                animRigBasePelvis.rotation =twist*
                                                                  animRigBasePelvis.rotation ;
            
            
            
        }
        var      tgrRigPos = targetRig.position;
        // With Y alignment off, the target height is replaced by the pelvis height, making the
        // vertical part of the shift zero.
        if (!doAlignHipPositionY)
        {
            tgrRigPos.y = animRigBasePelvis.position.y;
        }
        var      dist       = tgrRigPos - animRigBasePelvis.position;
        // The whole rig moves by the pelvis-to-target offset. For example, pelvis (0,1,0) and
        // target (2,1,3) shift the root by (2,0,3).
        rootAnim.position += dist;
        
     
        if (alignmentConstraint == PelvisAlignmentConstraintWhenAlignForCompare.alignPosYto0)
        {

            // The ground is found under the target hips, not under the rig. On a miss the function
            // returns zero, so the root height becomes 0 plus the offset.
            var target = _FindGroundWithRaycast(groundLayers, targetRig.position, apparentGravityDown_wld);
            
            var rootPos = rootAnim.position;
            // Only height is replaced; X and Z keep the shift applied above. A ground hit at y=0.1
            // puts the root at 0.1 before depenetrationOffset is added.
            rootPos.y = target.y;
            rootAnim.position = rootPos + depenetrationOffset;
            

        }
        else
        {
            // The pelvis is placed exactly on the target, absorbing any offset left between root
            // and pelvis.
            animRigBasePelvis.position = tgrRigPos;
        }
        

        
        CalculateBaseFramePivotAndRotation(groundLayers, apparentGravityDown_wld, frm);
    }
    Vector3 _FindGroundWithRaycast(LayerMask       groundLayers, Vector3 castFromPnt, Vector3 apparentGravityDown)
    {
        // The ray starts 2 units above the point, against gravity, and runs up to 1000 units, so
        // ground up to 2 units above the point is still hit.
        var origin = castFromPnt + (-apparentGravityDown*2f);
        if (Physics.Raycast(origin,apparentGravityDown
            , out  RaycastHit hit, 1000, groundLayers.value))
        {
            return hit.point;
        }

        var root = GetComponentInParent<TrainingPrefabRoot>();
        var bug=root.GetComponentInChildren<BugCrawlerAgent>();
        Debug.LogError($" Could not find ground "+(castFromPnt.ToString("f5"))+ " "+((transform.parent.position.ToString("F5")))+" "+transform.parent.name);
        // Vector3.zero is returned after logging, and callers use it as a ground point.
        return Vector3.zero;
    }


    [ContextMenu("Wire up bug")]
    public void WireUpBugA()
    {
        // Context-menu entry that rewires against the physicsModel already assigned.
        WireUpBug(physicsModel);
    }
    /// <summary>
    /// For each model body, finds this rig's child with the same name, adds a ReferenceBodyPartMass
    /// if missing, and links it as the twin. Every model body name must exist here, or found is
    /// null.
    /// </summary>
    public void WireUpBug(MapMultiBodyBaseToRefModel refPhysModel)
    {
        physicsModel = refPhysModel;
        var       bug         = physicsModel.GetComponent<BugController>();
        Rigidbody[] axisBodies = null;
        if (axisBodies != null)
            axisBodies = bug.GetAllBodies();
        var          myBodies = physicsModel.bodyPartMasses;
        
      var   bodyPartMasses   = physicsModel.GetComponentsInChildren<MultiBodyBodyPartMass>();

        var newReferenceBodyPartMasses
            = new ReferenceBodyPartMass[myBodies.Length];

        var newMyBones
            = new Transform[myBodies.Length];
        var thisTrans = GetComponentsInChildren<Transform>();
        var thisTransformList = new List<Transform>();
        thisTransformList.AddRange(thisTrans);
        for (int i = 0; i < myBodies.Length; i++)
        {
            // Exact name match, first hit in hierarchy order, so duplicate names resolve to the
            // earliest transform.
            var found = thisTransformList.Find(x => x.name.Equals(myBodies[i].name));

            
            var rb    = myBodies[i].GetComponent<Rigidbody>();
            var      twin       = myBodies[i];
            ReferenceBodyPartMass refBp = found.GetComponent<ReferenceBodyPartMass>();

            if (refBp == null)
            {
                refBp = found.gameObject.AddComponent<ReferenceBodyPartMass>();
            }

            if (twin.role == ReferenceBodyPartMass.Role.Toe)
            {
                Debug.Log($"Found Toe "+twin);
            }
            
            refBp.twin = twin;
            // The role is taken from the model body so both sides classify the part the same way.
            refBp.role = refBp.twin.role;
            myBodies[i] = twin;
            newReferenceBodyPartMasses[i] = refBp;
            newMyBones[i]         = refBp.transform;
        }

        Debug.Log($"{name} Wired up body part masses for " + (myBodies.Length));
        // Replaced only after the loop, so both new arrays share the model's ordering.
        this.bodyPartMasses = newReferenceBodyPartMasses;
        this.myBones        = newMyBones;
    }
    public static Quaternion FromToRotation(Quaternion from, Quaternion to)
    {
        // Returns R with R * from == to; for example, from identity to q gives q.
        if (to == from) return Quaternion.identity;
        return to * Quaternion.Inverse(from);
    }
    
    [ContextMenu("Set Pose Reference To Model")]
    //Make this the same as the model prefab
    public void SetSameAsTargReferenceToModel()
    {
        // Copies the model's root and each part pose onto this rig by index, relying on the
        // ordering set up by WireUpBug.
        transform.position = this.physicsModel.transform.position;
        transform.rotation = this.physicsModel.transform.rotation;
        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            bodyPartMasses[i].transform.position = this.physicsModel.bodyPartMasses[i].transform.position;
            bodyPartMasses[i].transform.rotation = this.physicsModel.bodyPartMasses[i].transform.rotation;
        }
    }
    
    

    [ContextMenu("Set Pose Model To Reference")]
    //Make this the same as the model prefab
    public void SetSameAsTargModelToReference(int frame,Vector3 groundColliderVelo_wld ,float speedMultiplier,float speedMultiplierAV)
    {
        (this.physicsModel).transform.position = transform.position;
        this.physicsModel.transform.rotation = transform.rotation;
        var prb = this.physicsModel.GetComponent<Rigidbody>();
        if (prb != null)
        {
            prb.position = transform.position;
            prb.rotation = transform.rotation;
        }
        for (int i = 0; i < this.physicsModel.bodyPartMasses.Length; i++)
        {
            this.physicsModel.bodyPartMasses[i].transform.position = bodyPartMasses[i].transform.position;
            this.physicsModel.bodyPartMasses[i].transform.rotation = bodyPartMasses[i].transform.rotation;
            prb = this.physicsModel.bodyPartMasses[i].GetComponent<Rigidbody>();
            // Rigidbodies are written only in play mode; in the editor just the transforms move.
            if (prb != null&&Application.isPlaying)
            {
                prb.position = bodyPartMasses[i].transform.position;
                prb.rotation = bodyPartMasses[i].transform.rotation;
                if (Application.isPlaying)
                {
                    // Pelvis-frame velocity is turned into world space and scaled, then ground
                    // velocity is added. For example, (0,0,1) with the pelvis yawed 90° about y
                    // gives (1,0,0); times 2 that is (2,0,0).
                    prb.velocity        = ( animRigBasePelvis.TransformDirection(velocity_comPelvisFrm[i]*speedMultiplier)) + groundColliderVelo_wld;
                    // Angular velocity gets only the rotation and scale, not the ground velocity.
                    prb.angularVelocity = (animRigBasePelvis.TransformDirection(angularVelocity_comPelvisFrm[i]*speedMultiplierAV));
                }
                else
                {
                    prb.velocity        = Vector3.zero;
                    prb.angularVelocity = Vector3.zero;
                }
            }
        }
    }
    public void CalculateBaseFramePivotAndRotation(LayerMask groundLayers, Vector3 apparentGravityDown, int frameCount)
    {
        frameCalculateBaseFramePivotWasCalled = frameCount;
        // Ray origin is the pelvis; the pivot becomes zero if no ground is hit.
        baseFrmPivot = _FindBaseFrmPivotWithRaycast(groundLayers, apparentGravityDown);
        Vector3 heading = GetBaseHeading(frameCount);
        // Subtracting gravity from zero gives the up vector, so the frame is gravity-aligned
        // rather than world-aligned.
        baseFrmRot = Quaternion.LookRotation(heading,((Vector3.zero-apparentGravityDown)));
    }
    [ContextMenu("Collect and Calc Features")]
    public void CollectAndCalculateFeatures(int frame)
    {
        // Stamped before collection, so the stamp is set even if collection then throws.
        frameCalculateFeaturesWasCalled = frame;
        _CollectAnCalculateFeaturesFromAnimation();
    }
    void _CollectAnCalculateFeaturesFromAnimation()
    {
        // Values are read from each ReferenceBodyPartMass, which computes them; the arrays must
        // already be sized by _Init.
        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            var r = bodyPartMasses[i];
            
            //reference position relative to base
            position_comPelvisFrm[i]     = r.position_comPelvisFrm;

            //reference rotation relative to base
            rotation_comPelvisFrm[i] = r.rotation_comPelvisFrm;
            //reference velocity relative to base
            velocity_comPelvisFrm[i]  = r.velocity_comPelvisFrm;
            //reference angular velocity relative to base
            angularVelocity_comPelvisFrm[i] = r.angularVelocity_comPelvisFrm;
        }
        
        centerOfMass_wldFrm = _CalcCenterOfMass();

    }
    
    public Vector3 GetBaseHeading(int frame)
    {
        var animFwd  = rootAnim.forward;
        // Removes world Y rather than the component along gravity. For example, forward
        // (0.6,0.8,0) becomes (1,0,0); a forward pointing straight up or down normalizes to zero.
        animFwd.y         = 0;
        animFwd.Normalize();
        return animFwd;
    }

    Vector3 _FindBaseFrmPivotWithRaycast(LayerMask groundLayers,Vector3 apparentGravityDown)
    {
        // Same 2-unit lift and 1000-unit cast as _FindGroundWithRaycast, but starting at the
        // pelvis.
        var origin = animRigBasePelvis.position + (-apparentGravityDown*2f);
        if (Physics.Raycast(origin,apparentGravityDown
            , out  RaycastHit hit, 1000, groundLayers.value))
        {
            
            return hit.point;
        }
        
        
        
         
        var root = GetComponentInParent<TrainingPrefabRoot>();
        var bug=root.GetComponentInChildren<BugCrawlerAgent>();
        Debug.LogError($" Could not find ground "+(animRigBasePelvis.position.ToString("f5"))
                       + " "+((transform.parent.position.ToString("F5")))+" "+transform.parent.name+"  layers: "+groundLayers);
        return Vector3.zero;
    }
 
   
    
    
    
    Vector3 CalcAngularVelocity(Quaternion q,float dt)
    {
        q.ToAngleAxis(out var angle,out var axis);
        // Scales angle times axis into a rate. For example, 90° about y over dt=0.5 gives π rad/s
        // about y.
        angle *= Mathf.Deg2Rad;
        axis.Normalize();
        //can assume unit vector
        var angularVelocity = (angle*axis) / dt;
        return angularVelocity;
    }


    void _CapturePoseInWorld(Vector3[] outPos,Quaternion[] outRot)
    {
        // Each rbCOM entry must be set for every index, so every part needs a twin.
        for (int b = 0; b < bodyPartMasses.Length; b++)
        {
            
            outPos[b] = rbCOM[b].position;
            outRot[b] = rbCOM[b].rotation;
            

        }
    }
    void _ConvertToBaseFrame(Vector3[] outPos,Quaternion[] outRot)
    {
        Transform rb         = animRigBasePelvis.transform;
        var       rotation = rb.rotation;
        var       invRot   = Quaternion.Inverse(rotation);
        
        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            // Positions go into pelvis-local space, so pelvis scale also applies.
            outPos[i]=rb.InverseTransformPoint(outPos[i]);
            // Stores Inverse(part) * pelvis, which is the pelvis orientation seen from the part's
            // frame.
            outRot[i] = Quaternion.Inverse(outRot[i])*rotation;
        }
    }

    void _ConvertVelocitiesToBaseFrame()

    {
        Transform rb         = animRigBasePelvis.transform;
        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            // Converts in place, so each call rotates the stored vectors once more by the pelvis's
            // inverse rotation.
            velocity_comPelvisFrm[i]        = rb.InverseTransformDirection( velocity_comPelvisFrm[i]);
            angularVelocity_comPelvisFrm[i] = rb.InverseTransformDirection(angularVelocity_comPelvisFrm[i]);
        }
    }

   
    [ContextMenu("Toggle Renderers in  children")]
    public void ToggleRenderersInChildren()
    {
        // The new state is the opposite of the first MeshRenderer found on an active object, and
        // it is then applied to all of them.
        var renv = !GetComponentInChildren<MeshRenderer>().enabled;
        SetRenderVisibility( renv);
    }
    public void SetRenderVisibility(bool visible)
    {
        // true includes inactive children, so hidden objects are switched as well.
        var renderersRefNimator = GetComponentsInChildren<MeshRenderer>(true);
        foreach(var r in renderersRefNimator)
        {
            r.enabled = visible;
        }
    }
    
    [ContextMenu("Get Body Part Masses")]
    public void             GetBodyPartMasses()
    {
        // Uses hierarchy order, which may no longer match physicsModel.bodyPartMasses the way
        // WireUpBug's order does.
        bodyPartMasses = GetComponentsInChildren<ReferenceBodyPartMass>();
        myBones=new Transform[bodyPartMasses.Length];
        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            myBones[i] = bodyPartMasses[i].transform;
        }
    }
    [ContextMenu("Set Rotations To Zero")]
    public void SetRotationToZero()
    {
        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            // Only local rotations are reset, so positions and the parent chain stay as they were.
            bodyPartMasses[i].transform.localRotation = Quaternion.identity;
        }
    }
    [ContextMenu("Set Bone Rots To Zero")]
    public void SetBoneRotsToZero()
    {
        for (int i = 0; i < myBones.Length; i++)
        {
            myBones[i].transform.localRotation = Quaternion.identity;
        }
    }
    /// <summary>
    /// Mass-weighted average of the COM helpers: e.g. masses 1 and 3 at x=0 and x=4 give x=3. Parts
    /// with no twin have no helper and are left out; a total mass of zero yields NaN.
    /// </summary>
    Vector3 _CalcCenterOfMass()
    {
        var sum = Vector3.zero;
        var M = 0f;
        for (int i = 0; i < rbCOM.Length; i++)
        {
            if (rbCOM[i] == null) continue;
            // Mass comes from the twin's Rigidbody; the reference rig supplies only positions.
            var rb = bodyPartMasses[i].twin.GetComponent<Rigidbody>();
            //centerOfMass_wldFrm is in global space

            sum += rb.mass * rbCOM[i].position;
            M += rb.mass;
        }
        
        return (sum / M);
    }

   void OnDrawGizmos ()
   {
       if (!doDrawGizmos)
       {
           return;
       }

      
   }

   [ContextMenu("DEBUG Compare Velocity")]
   public void ABC()
   {
       for (int i = 0; i < bodyPartMasses.Length; i++)
       {
       }
   }

    static Vector3 TransformPoint(Transform src, Transform targ)
    {
        var inPosition =src.position;
        // The src world position expressed in targ's local space.
        return targ.InverseTransformPoint(inPosition);
    }
    //compensates for the rotation we want to be relative
    //src source - pose reference
    //targ orig - ragdoll bodyPartMass
    static Quaternion TransformRotation(Transform src, Transform targ)
    {
        var outRotation = src.rotation;
        // Inverse(targ) * src is src's rotation in targ's frame; equal rotations give identity.
        return Quaternion.Inverse(targ.rotation) * outRotation;
    }

    internal void SetLayerToPlayerForAllChildren()
    {
        // GetComponentsInChildren includes this object's own transform, so the root is moved to
        // the layer as well.
        var  refChildren = GetComponentsInChildren<Transform>();
        foreach (var t in refChildren)
        {
            t.gameObject.layer = LayerMask.NameToLayer("Player");
        }

    }
[Serializable]
    public class RewardSubtotal
    {
        public string name;
        public float  value01;
        public float  valueWeighted;
        public float  weight;
        public RewardSubtotal(string nm)
        {
            name  = nm;
            // NaN marks a value as unset. If only a value is set and no weight, the weighted
            // result and the step total also come out NaN.
            value01 = float.NaN;
            valueWeighted    = float.NaN;
            weight    = float.NaN;
        }
    }
    [Serializable]
    public class RewardEphisodeAccum
    {

        public string name;
        public float  value;
    }
    [Serializable]
    public  class RewardData
    {
        /// <summary>
        /// The dictionary is the working store; this list is refreshed from it in CalcSubtotals so
        /// the subtotals show up serialized.
        /// </summary>
        public List<RewardSubtotal> stepSubtotal = new List<RewardSubtotal>();
        public Dictionary<string,RewardSubtotal> stepSubtotals = new Dictionary<string, RewardSubtotal>();
        [Header("Step Subtotals (weighted, raw01)")]
        [SerializeField]
        float stepTotalReward;
        
        
        
      
        [Space(20)]
        [Header("Imitation Raw Scores")]
        public float rotScore;

        public float velAngScore;
        public float effectorScore;
        public float comScore;
        
        [Header("Imitation Rewards")]
        public float poseReward01;
        public float effectorReward01;
        public float velReward01;
        public float comReward01;

        [Header("Goal Rewards")]
        public float speedReward;
        public float veloHeadingReward;
        public float facingReward;

        [Header("Subtotals")]
        
        public float imitationAgregate;
        public float goalAggregate;
        [Header("Total Reward")]
        public float totalReward;
        int          frmStampCalced;
        /// <summary>
        /// Only this step's subtotals are removed; episode accumulators in the debug data are kept.
        /// </summary>
        public void ClearBeginningOfStep()
        {
            stepSubtotals.Clear();
        }
        public void SetStepTotalReward(float total,RewarderSimpleComponent.Debugging db)
        {
            stepTotalReward = total;
            // Also adds to the episode total, so using this and CalcWeightedSubtotalsAndTotal in
            // the same step counts the step twice.
            db.ephisodeTotalAccum += total;
        }

        public float GetStepTotalReward()
        {
            {
                return stepTotalReward;
            }
        }
        public float CalcSubtotals(string debugContextString, RewarderSimpleComponent.Debugging debugData, out float weightSum)
        {
            // Weights 0.7 and 0.3 with values 0.5 and 1 give 0.35 + 0.3 = 0.65, with weightSum 1.
            var accum = 0f;
            weightSum = 0f;
            var keys = stepSubtotals.Keys;
            foreach (var n in keys)
            {
                var ss = stepSubtotals[n];
               
                ss.valueWeighted = ss.weight * ss.value01;
               
                accum           += ss.valueWeighted;
                weightSum          += ss.weight;
                
                // An episode accumulator is created the first time a name appears and keeps
                // summing across steps.
                if (!debugData.ephisodeAccums.TryGetValue(n ,out var acc))
                {
                    acc = new RewardEphisodeAccum();
                    acc.name              = n;
                    acc.value             = 0;
                    debugData.ephisodeAccums.Add(n, acc);
                }

                acc.value += ss.valueWeighted;
                
            }
            
            // Both lists are rebuilt after the loop so they mirror the dictionaries in their
            // enumeration order.
            stepSubtotal.Clear();
            stepSubtotal.AddRange(stepSubtotals.Values);
            debugData.ephisodeAccum.Clear();
            debugData.ephisodeAccum.AddRange(debugData.ephisodeAccums.Values);
            return accum;

        }
        
        public void CalcWeightedSubtotalsAndTotal(string debugContextString,RewarderSimpleComponent.Debugging debugData)
        {
            
           // The total is not divided by weightSum, so weights that do not add up to 1 scale it
           // directly.
           var total = this.CalcSubtotals(debugContextString,debugData,out float weightSum);

            if (!Mathf.Approximately(weightSum, 1f))
            {
                var estr = "";
                foreach(var k in stepSubtotals.Keys)
                {
                    estr += (k + "=" + stepSubtotals[k].weight);
                }
            }

            debugData.ephisodeTotalAccum += (total);
            stepTotalReward = total;
        }

     

        public string GetSubtotalNames()
        {
            // Names come out comma-joined in the dictionary's enumeration order.
            return string.Join(",",stepSubtotals.Keys);
        }
		public void SetWeightValue(string nm,float wgt,float val)
		{
			// Unknown names create an entry on demand; the other field stays NaN until it is set.
			if (!stepSubtotals.TryGetValue(nm, out var ss))
			{
				ss = new RewardSubtotal(nm);
				this.stepSubtotals.Add(nm, ss);
			}
			ss.weight = wgt;
			ss.value01   = val;
			
		}

		public void SetWeight(string nm, float wgt)
		{
			if (!stepSubtotals.TryGetValue(nm, out var ss))
			{
				ss = new RewardSubtotal(nm);
				this.stepSubtotals.Add(nm, ss);
			}
			ss.weight = wgt;
		}
		public void SetValue(string nm, float val)
		{
			if (!stepSubtotals.TryGetValue(nm, out var ss))
			{
				ss = new RewardSubtotal(nm);
				this.stepSubtotals.Add(nm, ss);
			}

			ss.value01 = val;
			
		}

		

		
		public void ResetAgentAction()
        {
            // NaN marks each score as not yet computed for this action. Step subtotals are not
            // cleared here.
            rotScore = float.NaN;
            velAngScore = effectorScore = comScore = float.NaN;
            poseReward01 = float.NaN;
            effectorReward01 = velReward01 = comReward01 = float.NaN;
            speedReward   = veloHeadingReward = facingReward = float.NaN;
            imitationAgregate     = float.NaN;
            goalAggregate     = float.NaN;
            totalReward = float.NaN;
            frmStampCalced = -1;
        }

        public static T DeepClone<T>(T obj)
        {
            // Round-trips through DataContractSerializer in memory, so T must be serializable by
            // it.
            using (var ms = new System.IO.MemoryStream())
            {
                var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(T));
                serializer.WriteObject(ms, obj);
                ms.Position = 0;

                return (T)serializer.ReadObject(ms);
            }
        }
       
    }

    [Serializable]
    public struct DebugCalcData
    {
        public float rawDelta;
        public float squaredVal;
    }
}
