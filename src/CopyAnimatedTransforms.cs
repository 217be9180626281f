/*
 * Makes one rig copy the pose of another. CopyPose places the target base pivot and hips on the
 * source ones in world space, gives each paired target bone its source transform's world rotation,
 * and can then shift the target hips so foot height matches. The pairs come from context menus run
 * in sequence: create TP_ children under body-part masses, gather TP_ transforms under srcHips
 * parent-first, pair each with a target bone by name, then optionally reparent the TP_ transforms
 * onto the target bones and back.
 */
using System.Collections.Generic;
using UnityEngine;

using UnityEngine.Serialization;

public class CopyAnimatedTransforms : MonoBehaviour
{


    [Range(0, 1)]
    public float dbg_TestPoseNormalizedTime = 0;
    [Tooltip("Problably the Animator parent of the hips but doesn't need to be. Can be an independent game object controlled by a script.")]
    [FormerlySerializedAs("sourceAnimator")]
    public Transform srcBaseFramePivot;
    [Tooltip("Problably has the ReferenceAnimatorSampler.")]
    [FormerlySerializedAs("targetAnimator")]
    public Transform targBaseFramePivot;
    [FormerlySerializedAs("sourceRoot")]
    public Transform srcHips;
    [FormerlySerializedAs("targetRoot")]
    public Transform targHips;

    /// <summary>
    /// When set, CopyPose ends by moving the target hips vertically using the feet in
    /// adjustForFootHeightData.
    /// </summary>
    public bool doAdjustHipHeightSoFootHeightIsTheSame;
    public AdjustForFootHeight adjustForFootHeightData;

    public float relativeScale = 1;
    /// <summary>
    /// One source-to-target pair; srcTPparent holds srcTP's parent as it was when the pair was
    /// built, so the move menus can check and restore it.
    /// </summary>
    [System.Serializable]
    public class CopyTouple
    {
        public Transform srcTPparent;
        [FormerlySerializedAs("src")]
        public Transform srcTP;
        public Transform targ;
    }

    /// <summary>
    /// Order here sets the order in which pairs are built and their rotations copied.
    /// </summary>
    public Transform[] TP_Src_transforms;
    public CopyTouple[] copyTouples;

    /// <summary>
    /// Makes FixedUpdate re-run CopyPose every physics step; Start logs an error whenever it is on.
    /// </summary>
    public bool doCopyEveryFixedUpdate;

    public void Start()
    {
        if (doCopyEveryFixedUpdate)
        {
            Debug.LogError("doCopyEveryFixedUpdate is on this is only for quick testing");
        }
    }
    void FixedUpdate()
    {
        if (doCopyEveryFixedUpdate)
        {
            CopyPose();
        }

    }

    public static void CheckTransformsHierarcalSorted(Transform[] ts)
    {
        for (int i = 0; i < ts.Length; i++)
        {
            List<Transform> parentsI = new List<Transform>();
            parentsI.AddRange(ts[i].GetComponentsInParent<Transform>());
            for (int j = i + 1; j < ts.Length; j++)
            {
                parentsI.Contains(ts[j]);
            }
        }
    }
    [ContextMenu("Debug Test Copy Pose")]
    public void DebugTestCopyPose()
    {
        Animator animator = GetComponent<Animator>();
        // Jumps layer 0 to the named state at the chosen normalized time; Update(0) evaluates that
        // pose without advancing time, and disabling the Animator keeps it from overwriting the
        // bones. Needs an Animator on this GameObject.
        animator.Play("Walk_Fwd_Jump", 0, dbg_TestPoseNormalizedTime);
        animator.Update(0);
        animator.enabled = false;

        CopyPose();
    }
    /// <summary>
    /// Hip positions captured by CopyPose: source hips, target hips after the bone copy, and target
    /// hips after the foot adjustment, drawn as magenta, green and yellow spheres.
    /// </summary>
    Vector3 db_HipPos;
    Vector3 db_HipPos1;
    public Vector3 db_HipPos2;
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.magenta;
        Gizmos.DrawWireSphere(db_HipPos, 0.1f);
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(db_HipPos1, 0.11f);
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(db_HipPos2, 0.1f);
    }

    [ContextMenu("Copy Pose")]
    public void CopyPose()
    {
        // The pivot goes first: if targHips is below targBaseFramePivot, moving the pivot
        // afterwards would drag the already placed hips along.
        targBaseFramePivot.position = srcBaseFramePivot.position;
        targBaseFramePivot.rotation = srcBaseFramePivot.rotation;

        targHips.rotation = srcHips.rotation;
        targHips.position = srcHips.position;

        db_HipPos = srcHips.position;

        // Only world rotations are copied, in array order; rotating a target after its descendant
        // would change that descendant's world rotation, so pairs need parents before children.
        for (int i =0; i < copyTouples.Length; i++)
        {
            copyTouples[i].targ.rotation = copyTouples[i].srcTP.rotation;
        }
        
        db_HipPos1 = targHips.position;

        if (doAdjustHipHeightSoFootHeightIsTheSame)
        {
            adjustForFootHeightData.DoAdjustPelvisHeightSoFootHeightIsTheSame(this);
        }
        db_HipPos2 = targHips.position;
    }

    [System.Serializable]
    public class AdjustForFootHeight
    {
        public Transform srcLeftFoot;
        public Transform srcRightFoot;
        public Transform targLeftFoot;
        public Transform targRightFoot;

        public void DoAdjustPelvisHeightSoFootHeightIsTheSame(CopyAnimatedTransforms copyTrans)
        {
            Transform heigherTargFoot, lowerTargFoot;
            // Picks the source foot with the lower y (the right one on a tie) and the target foot
            // on the same side. Example: source left 0.10, right 0.30, target left 0.25 gives a
            // delta of 0.10 - 0.25 = -0.15, so the hips drop 0.15.
            if (srcLeftFoot.position.y < srcRightFoot.position.y)
            {
                heigherTargFoot = srcLeftFoot;
                lowerTargFoot = targLeftFoot;
            }
            else
            {
                heigherTargFoot = srcRightFoot;
                lowerTargFoot = targRightFoot;
            }

            Vector3 refFootDeltaVec = new Vector3(0, (heigherTargFoot.position.y - lowerTargFoot.position.y), 0);

            copyTrans.targHips.position = copyTrans.targHips.position  + refFootDeltaVec;
        }
    }

    [ContextMenu("CreateTP_SRCs_GameObjsForBodyPartMasses")]
    void CreateTP_SRCs_GameObjsForBodyPartMasses()
    {

        // Needs a ReferenceAnimatorSampler on targBaseFramePivot. Each body-part mass without a
        // TP_-prefixed child gets a new TP_<name> child with identity local transform, so it sits
        // exactly on the bone; masses that already have one are logged and skipped.
        ReferenceAnimatorSampler targRefAnimatorSamp = targBaseFramePivot.GetComponent<ReferenceAnimatorSampler>();
        int cc = 0;
        for (int i = 0; i < targRefAnimatorSamp.bodyPartMasses.Length; i++)
        {
            ReferenceBodyPartMass bpm = targRefAnimatorSamp.bodyPartMasses[i];
            bool founfExistingTP_ = false;
            foreach (Transform t in bpm.transform)
            {
                if (t.name.StartsWith("TP_"))
                { 
                    Debug.LogError(bpm + " already has a TP_ child");
                    founfExistingTP_ = true;
                }
            }
            if (!founfExistingTP_)
            {
                GameObject newGo = new GameObject("TP_" + bpm.name);
                newGo.transform.parent = bpm.transform;
                newGo.transform.localPosition = Vector3.zero;
                newGo.transform.localRotation = Quaternion.identity;
                newGo.transform.localScale = Vector3.one;
                cc++;

            }
        }

        Debug.Log("Created " + cc);

    }


    [ContextMenu("Find TP Transforms Under Src Root From Reference BodyPartMasses On Targ")]
    void FindReferenceBodyPartMassTransformsRoot()
    {
        // Searches under targHips, itself included, for a transform named exactly like each
        // body-part mass; with no match Find yields null, which is still stored, keeping the array
        // index-aligned with bodyPartMasses.
        ReferenceAnimatorSampler targRefAnimatorSamp = targBaseFramePivot.GetComponent<ReferenceAnimatorSampler>();
        Transform[] srcTrans = targHips.GetComponentsInChildren<Transform>();
        List<Transform> srcTransList = new List<Transform>();
        srcTransList.AddRange(srcTrans);
        List<Transform> listTrasnforms = new List<Transform>();
        for (int i = 0; i < targRefAnimatorSamp.bodyPartMasses.Length; i++)
        {
            ReferenceBodyPartMass bpm = targRefAnimatorSamp.bodyPartMasses[i];
            Transform foundTrans_i = srcTransList.Find(delegate (Transform x) { return x.name.Equals(bpm.name); });
            listTrasnforms.Add(foundTrans_i);
        }
        this.TP_Src_transforms = listTrasnforms.ToArray();
    }

    [ContextMenu("Find TP Transforms Under Src Root")]
    void FindTPTransformsUnderSrcRoot()
    {
        List<Transform> trs = new List<Transform>();
        // Each TP_ is the last child of its bone (the menus append it), so depth first reaches it
        // after the TP_s below that bone; the reverse puts parents before children.
        _Add_TP_TransToListRecursive(trs, srcHips);
        trs.Reverse();
        this.TP_Src_transforms = trs.ToArray();
    }

    private void _Add_TP_TransToListRecursive(List<Transform> trs, Transform root)
    {
        if (root.name.StartsWith("TP_"))
        {
            trs.Add(root);
        }
        for (int i = 0; i < root.childCount; i++)
        {
            if (root.name.StartsWith("TP_"))
            {
                trs.Add(root);
            }
        }
        for (int i = 0; i < root.childCount; i++)
        {
            _Add_TP_TransToListRecursive(trs, root.GetChild(i));
        }
    }

    [ContextMenu("Build Copy Touples from Src Transforms")]
    void BuildCopyTouplesFromTransforms()
    {

        List<CopyTouple> touples = new List<CopyTouple>();
        List<Transform> srcTransList = new List<Transform>();
        List<Transform> targTransList = new List<Transform>();
        srcTransList.AddRange(srcHips.GetComponentsInChildren<Transform>());
        targTransList.AddRange(targHips.GetComponentsInChildren<Transform>());

        // Pairs keep the order of TP_Src_transforms. The target is looked up under targHips by the
        // full name, then with the prefix stripped; with neither, targ stays null, which
        // MoveTPTransforms_SrcToTarget rejects.
        for (int i = 0; i < TP_Src_transforms.Length; i++)
        {
            CopyTouple touple = new CopyTouple();
            touple.srcTP = TP_Src_transforms[i];
            touple.srcTPparent = TP_Src_transforms[i].parent;

            //   Find By TP_ NAme
            Transform found = targTransList.Find(x => x.name.Equals(TP_Src_transforms[i].name));

            //   Find By Without TP_ name
            if (found == null)
            {
                // Substring drops the first three characters whatever they are, so the name needs
                // at least three characters; a name such as Spine would be searched as ne.
                found = targTransList.Find(x => x.name.Equals(TP_Src_transforms[i].name.Substring("TP_".Length)));
            }
            touple.targ = found;

            touples.Add(touple);
        }
        this.copyTouples = touples.ToArray();
    }

    [ContextMenu("Check Hierarchy")]
    void CheckHierarchy()
    {
        CopyAnimatedTransforms.CheckTransformsHierarcalSorted(TP_Src_transforms);
    }


    [ContextMenu("Move TP Transforms Src To Target")]
    void MoveTPTransforms_SrcToTarget()
    {
        // Every check runs before any reparenting, so a failed check leaves the hierarchy
        // unchanged; a srcTP no longer under its recorded parent stops the whole move.
        if (TP_Src_transforms.Length != copyTouples.Length)
        {
            Debug.LogError("Must have good TPSrc Transforms and Copy Touples");
            return;
        }

        for (int i = 0; i < copyTouples.Length; i++)
        {
            if (copyTouples[i].srcTP== null || copyTouples[i].targ == null)
            {
                Debug.LogError("Must have good Copy Touples");
                return;
            }
            if (copyTouples[i].srcTP.parent != copyTouples[i].srcTPparent)
            {
                Debug.LogError("bad");
                return;
            }
        }

        for (int i =0; i < copyTouples.Length; i++)
        {
            // Assigning Transform.parent keeps world position, rotation and scale, so each TP_
            // stays in place and only its parent changes.
            copyTouples[i].srcTP.parent = copyTouples[i].targ;
        }
    }

    [ContextMenu("Move TP Transforms Target To Src")]
    void MoveTPTransforms_TargetToSrc()
    {
        if (TP_Src_transforms.Length != copyTouples.Length)
        {
            Debug.LogError("Must have good TPSrc Transforms and Copy Touples");
            return;
        }

        for (int i = 0; i < copyTouples.Length; i++)
        {
            // Restores each srcTP under the parent recorded when the pairs were built, again
            // keeping its world placement.
            copyTouples[i].srcTP.parent = copyTouples[i].srcTPparent;
        }
    }
}
