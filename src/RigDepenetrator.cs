/*
 * Works out how far a set of rigidbodies must shift along castOffset so that none of them overlaps
 * outside geometry. Each body is moved by castOffset, swept along apparentGravityDown with
 * SweepTestAll and then put back. The nearest hit on a body outside the set gives how far it could
 * fall from the offset position. The largest shortfall, castOffset's length minus that distance,
 * is returned along castOffset with a small padding, or zero if nothing penetrates.
 */
using UnityEngine;

// Analyzes a rigidbody collection and attempts to depenetrate it
public class RigDepenetrator
{
    public static Vector3 Depenetrate(Rigidbody[] allBodies, Vector3 castOffset, Vector3 apparentGravityDown, bool verbose = false)
    {
        float[] moveDists = new float[allBodies.Length];
        float maxMoveNeeded = 0;
        for (int i = 0; i < allBodies.Length; i++)
        {
            Rigidbody incBody = allBodies[i];
            Collider[] cols = incBody.GetComponentsInChildren<Collider>();
            foreach (var col in cols)
            {
                Vector3 originalPos = incBody.position;

                // The position is moved only for the sweep and restored straight after, so the
                // body ends where it began.
                incBody.position = originalPos + castOffset;
                Vector3 castStartPos = incBody.position;
                RaycastHit[] hits = incBody.SweepTestAll(apparentGravityDown, 1000);
                incBody.position = originalPos;

                float minDistance = float.MaxValue;
                int shallowestIdx = -1;
                for (int j = 0; j < hits.Length; j++)
                {
                    bool found = false;
                    // Hits on bodies from the same set are ignored, so the rig cannot block its
                    // own sweep.
                    for (int k = 0; k < allBodies.Length; k++)
                    {
                        if (allBodies[k] == hits[j].rigidbody)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        if (hits[j].distance < minDistance)
                        {
                            if (verbose)
                            {
                                Debug.Log("Depenetrate body: " + incBody + "(castPos:"+ castStartPos +"TransPos:" + incBody.transform.position + " originalPos:" + originalPos +
                                    ") hitCollider: "+ hits[j].collider+" moved body up by " + castOffset + " then swept it down. It hit one of the objects in minDistance: " + hits[j].distance);
                            }
                            minDistance = hits[j].distance;
                            shallowestIdx = j;

                        }
                    }
                }
                if (shallowestIdx == -1)
                {
                    // Twice the offset length makes the shortfall negative, so a body with no
                    // outside hit counts as clear.
                    moveDists[i] = castOffset.magnitude * 2f;
                    if (verbose)
                    {
                        Debug.Log("MinDistance was -1 distanceSwept = " + moveDists[i]);                        
                    }
                }
                else
                {
                    moveDists[i] = minDistance;
                    if (verbose)
                    {
                        Debug.Log("Final distanceSwept = " + moveDists[i]);
                    }
                }
            }

            
        }
        for (int i = 0; i < allBodies.Length; i++)
        {
            // Example: an offset length of 0.5 and a sweep of 0.3 mean the body sat 0.2 inside
            // geometry; the largest such value across all bodies is kept.
            float distMoved = castOffset.magnitude - moveDists[i];
            if (distMoved > 0)
            { 
                if (distMoved > maxMoveNeeded)
                {
                    if (verbose)
                    {
                        Debug.LogError("Body was penetrating: " + allBodies[i] + " sweptDist:"+moveDists[i] + " castOffset:" + castOffset.magnitude + " delta: " + distMoved);
                    }
                    maxMoveNeeded = distMoved;
                }
            }
        }

        if (maxMoveNeeded > 0)
        {
            // The small extra distance lifts the rig slightly past the exact contact depth.
            return castOffset.normalized * (maxMoveNeeded + 0.00006f);
        }
        else
        {
            return Vector3.zero;
        }
    }

}
