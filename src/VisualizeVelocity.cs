/*
 * Logs and draws velocities from a reference animator sampler next to those of a sine-test
 * animation poser built from the same object's DoAnimation. Each physics step refreshes the
 * sampler in a fixed order: fetch the animation, compute the base frame pivot and rotation by
 * probing groundLayers downward, then collect features. Gizmos convert the sampler's pelvis-frame
 * positions and velocities to world space and draw rays offset apart.
 */
using UnityEngine;

public class VisualizeVelocity : MonoBehaviour
{
    public ReferenceAnimatorSampler refSamp;
    AnimationPoserSinTest animPoser;

    public LayerMask groundLayers;
    void Start()
    {
        Debug.LogError("Advance OneFrame was made private. unmake it to use this.");

        // The explicit cast throws InvalidCastException unless CreateAnimPoser returns an
        // AnimationPoserSinTest.
        this.animPoser = (AnimationPoserSinTest)refSamp.GetComponent<DoAnimation>().CreateAnimPoser();
    }


    private void FixedUpdate()
    {
        refSamp.GetDoAnimation();
        refSamp.CalculateBaseFramePivotAndRotation(groundLayers, Vector3.down, -1);
        refSamp.CollectAndCalculateFeatures(-1);
    }

    [ContextMenu("Do Sample")]
    void DoSample()
    {
        refSamp.GetDoAnimation();
        refSamp.CalculateBaseFramePivotAndRotation(groundLayers, Vector3.down, -1);
        refSamp.CollectAndCalculateFeatures(-1);

        for(int i = 0; i < animPoser.angVel.Length; i++)
        {
            Debug.Log("poser " + animPoser.angVel[i].ToString("f5") + " refSamp " + refSamp.angularVelocity_comPelvisFrm[i].ToString("f5"));
        }
    }

    void OnDrawGizmos()
    {
        if(animPoser == null)
        {
            return;
        }

        // The bound comes from the poser's array, so each index must also be valid in the
        // sampler's arrays.
        for (int i = 0; i < animPoser.angVel.Length; i++)
        {
            Gizmos.color = Color.green;
            Vector3 pos = refSamp.animRigBasePelvis.TransformPoint(refSamp.position_comPelvisFrm[i]);
            Vector3 vel = refSamp.animRigBasePelvis.TransformDirection(refSamp.velocity_comPelvisFrm[i]);
            // The green sampler ray and the cyan poser ray start at slightly different offsets
            // from the same point, so both remain visible.
            Gizmos.DrawRay(pos + Vector3.one * 0.2f, vel);


            Gizmos.color = Color.cyan;
            Vector3 vel2 = refSamp.animRigBasePelvis.TransformDirection(animPoser.velocity[i]);
            Gizmos.DrawRay(pos + Vector3.one*0.25f, vel2);


        }
    }

}
