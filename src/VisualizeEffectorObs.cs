/*
 * Draws the agent's observation effectors as the agent's base frame sees them. Each physics step
 * places this object at the base-frame pivot and rotation for the agent's current frame counter.
 * The gizmo pass expresses each effector's position relative to that frame, and also its rotation
 * and rigidbody velocity where the effector includes them. It then draws them either as raw local
 * values or mapped back through this transform.
 */
using UnityEngine;

public class VisualizeEffectorObs : MonoBehaviour
{


    public bool displayRaw = false;

    public BugCrawlerAgent agent;


    private void FixedUpdate()
    {




        transform.position = agent.currentBrainData.baseFrm.
            GetBaseFramePivot_wld(agent.stepTracker.frameCounter);
        transform.rotation = agent.currentBrainData.baseFrm.
            GetBaseFrame2WldRot(agent.stepTracker.frameCounter);
    }


    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;

        Gizmos.DrawWireSphere(transform.position, 0.2f);


        var way = agent.data.referenceModelCompare.observationEffectors;

        // Recomputed rather than read from the transform, because gizmos also draw in the editor
        // when FixedUpdate has not run.
        var basePiv = agent.currentBrainData.baseFrm.GetBaseFramePivot_wld(agent.stepTracker.frameCounter);
        var baseRot = agent.currentBrainData.baseFrm.GetBaseFrame2WldRot(agent.stepTracker.frameCounter);

        

        for (int x = 0; x < way.Length; x++)
        {
            var wayPart = way[x];


            var pos_way_rel_to_base = TransformUtils.InverseTransformPointWld2Local(basePiv, baseRot, wayPart.transform.position);


            // Identity when rotation is excluded; the blue ray is skipped in that case anyway.
            var rot_way_rel_to_base = Quaternion.identity;
            if (wayPart.includeRotation)
            {
                rot_way_rel_to_base = TransformUtils.Get_A_RotIn_B_Frm(wayPart.transform.rotation, baseRot);
            }


            // Stays zero when velocity is excluded, so the green ray has no length.
            var linVelo = Vector3.zero;
            if (wayPart.includeVelocity)
            {
                linVelo = TransformUtils.InverseTransformDirectionWld2Local(baseRot,
                    wayPart.rb.velocity);
            }


            Vector3 transformedPos = Vector3.zero;
            Vector3 transformedVelo = Vector3.zero;
            Vector3 rotScaledForward = Vector3.zero;

            //local frame
            if (displayRaw)
            {
                // Raw mode draws local coordinates as world coordinates, around the world origin;
                // an effector one unit ahead of the base draws at (0,0,1).
                transformedPos = pos_way_rel_to_base;
                transformedVelo = linVelo;
                rotScaledForward = rot_way_rel_to_base * Vector3.forward * 0.25f;
            }
            else
            {
                // Mapped through this transform, which sits on the base frame, so points land back
                // near the effectors themselves.
                transformedPos = transform.TransformPoint(pos_way_rel_to_base);
                transformedVelo = transform.TransformDirection(linVelo);

                // The effector's relative forward axis, drawn as a 0.25-long ray.
                rotScaledForward = transform.TransformDirection((rot_way_rel_to_base * Vector3.forward) * 0.25f);
            }






            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(transformedPos, 0.05f);

            Gizmos.DrawRay(transformedPos, transformedVelo);

            
            if (wayPart.includeRotation)
            {
                Gizmos.color = Color.blue;
                Gizmos.DrawRay(transformedPos, rotScaledForward);
            }
            

        }
    }





}
