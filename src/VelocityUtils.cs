using UnityEngine;


public class VelocityUtils{


    /// <summary>
    /// Below this strength the apparent gravity direction is treated as undefined.
    /// </summary>
    public const float EPSILON_ACC = 1E-11f;
    //Just for debugging
    public static Vector3 dbgCOM2point;
    public static Vector3 dbgW;

    /// <summary>
    /// Calc the 'GroundUpAxis' also known as "apparent gravity"
    /// Gravity - GroundAcceleration
    /// CalcedGravityDirection is either normalized 'GroundUpAxis' or the last known gravity direction
    /// </summary>
    public static Vector3 CalcApparentGravity(IRigidbodyAccelerationProvider rigidBody, Vector3 pnt_wld, Vector3 lastKnownGravDir_wld, out Vector3 calcedGravityDir, out float calcedGravityStrength, out Vector3 grndAcc_wld, out Vector3 grndJerk_wld, int frm){
        rigidBody.GetAccelerationAndJerkAtPoint(pnt_wld, out grndAcc_wld, out grndJerk_wld, frm);
        // Apparent gravity is gravity minus ground acceleration; for example, ground accelerating
        // up at 2 under gravity (0,-9.81,0) gives (0,-11.81,0).
        var newgrav = (Gravity.gravity - grndAcc_wld);
        var mag = newgrav.magnitude;
        if (mag > EPSILON_ACC){
            calcedGravityStrength = mag;
            calcedGravityDir = newgrav.normalized;
        }
        else{
            // Strength is still the small measured magnitude, but direction comes from the
            // caller's last known value.
            calcedGravityStrength = mag;
            calcedGravityDir = lastKnownGravDir_wld;
        }
        return newgrav;
    }

    public static Quaternion CalculateGravUp2ApparentGravityUpRotation(Vector3 apparentGravityUp_wld, Vector3 lastNonParallelGravityUpDir){
        float mag = Gravity.mag;
        Quaternion rot;
        Vector3 originaly = Gravity.up;
        //If our acceleration is small we assume it is noise and return the original up.
        if (apparentGravityUp_wld.magnitude < 0.0001f){
            rot = Quaternion.identity;
        }
        else{
            //We want the minimum distance rotation from the local.y of the agent in worldSpace to  the gravity up vector.
            Vector3 rotDir = Vector3.Cross(originaly, apparentGravityUp_wld.normalized);
            float angle = Vector3.Angle(originaly, apparentGravityUp_wld.normalized);

            // Below 0.1 degrees the cross product is too short to normalize into a reliable axis.
            if (angle < 0.1f){
                rot = Quaternion.identity;
            }
            else if (angle > 179.9f){
                // Near 180 degrees the cross of up and apparent up is about zero, so the axis is
                // taken against the stored non-colinear direction instead.
                Vector3 vect3 = Vector3.Cross(originaly, lastNonParallelGravityUpDir.normalized);

                rot = Quaternion.AngleAxis(180, vect3);
            }
            else{
                rot = Quaternion.AngleAxis(angle, rotDir.normalized);
            }
        }
        return rot;
    }



    public static void MeasurePlatformVelocity(Collider collider, out Vector3 velocity, out Vector3 angularVelocity, int frm){
        if (collider != null){
            Rigidbody rb = collider.GetComponentInParent<Rigidbody>();
            if (rb == null){
                angularVelocity = Vector3.zero;
                velocity = Vector3.zero;
                return;
            }
            //If our platform is kinematic we can't rely on the component. 
            if (rb.isKinematic){
                // Looks on the Rigidbody's object, which may be a parent of the collider.
                IKinematicRigidbodyVelocityProvider kinematicPlatform = (IKinematicRigidbodyVelocityProvider) rb.GetComponent(typeof(IKinematicRigidbodyVelocityProvider));
                if (kinematicPlatform == null){
                    Debug.LogError("There was a kinematic rigidbody that did not have a component that implements IKinematicRigidbodyVelocityProvider");
                    // Pauses the editor so the missing provider is noticed, then returns zero
                    // motion.
                    Debug.Break();
                    angularVelocity = Vector3.zero;
                    velocity = Vector3.zero;
                    return;
                }
                angularVelocity = kinematicPlatform.GetAngularVelocity(frm);
                velocity = kinematicPlatform.GetVelocity(frm);
                return;
            }
            else{
                angularVelocity = rb.angularVelocity;
                velocity = rb.velocity;
                return;
            }
        }
        else{
            angularVelocity = Vector3.zero;
            velocity = Vector3.zero;
        }
    }


    public static void MeasurePlatformVelocityAtPoint(Collider collider, Vector3 pointWld, out Vector3 velocity, out Vector3 angularVelocity, int frm){
        Rigidbody rb = null;
        if (collider != null){
            rb = collider.GetComponentInParent<Rigidbody>();
        }
        if (rb != null){
            Vector3 groundVelocity;
            if (rb.isKinematic){
                // Here the provider is looked up on the Rigidbody's object, not the collider's.
                IKinematicRigidbodyVelocityProvider kinematicPlatform = (IKinematicRigidbodyVelocityProvider) rb.GetComponent(typeof(IKinematicRigidbodyVelocityProvider));
                if (kinematicPlatform == null){
                    Debug.LogError("There was a kinematic rigidbody that did not have a component that implements IKinematicRigidbodyVelocityProvider");
                    Debug.Break();
                    angularVelocity = Vector3.zero;
                    groundVelocity = Vector3.zero;
                }
                else{
                    angularVelocity = kinematicPlatform.GetAngularVelocity(frm);
                    groundVelocity = kinematicPlatform.GetVelocity(frm);
                }
            }
            else{
                angularVelocity = rb.angularVelocity;
                groundVelocity = rb.velocity;
            }
            // Uses the transform position as the pivot, which can differ from the center of mass.
            velocity = GetVelocityAtPointOnBody_wld(rb.transform.position, groundVelocity, angularVelocity, pointWld);
            return;
        }
        else{
            angularVelocity = Vector3.zero;
            velocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Sets globals 'dbgCOM2point', 'dbgW'
    /// Only used for debugging. 
    /// </summary>
    public static Vector3 GetVelocityAtPointOnBody_wld(Vector3 bodyPivot_wld, Vector3 bodyVelocity_wld, Vector3 bodyAngularVelocity_wld, Vector3 pointOnBody_wld){
        Vector3 r = (pointOnBody_wld - bodyPivot_wld);
        dbgCOM2point = r;
        dbgW = bodyAngularVelocity_wld;
        // v = w x r + v0; for example w=(0,0,1), r=(1,0,0), v0=0 gives (0,1,0).
        return Vector3.Cross(bodyAngularVelocity_wld, r) + bodyVelocity_wld;
    }

    /// <summary>
    /// Gets the acceleration at a point from the IRigidbodyAccelerationProvider on the body or its parents.
    /// </summary>
    public static Vector3 GetAccelerationAtPoint(Rigidbody rb, Vector3 pointOnGround, int frm){
        if(rb == null){
            return Vector3.zero;
        }
        // Searches the body and its parents, so a collider under another body's hierarchy uses
        // that ancestor's provider.
        IRigidbodyAccelerationProvider p = (IRigidbodyAccelerationProvider)rb.GetComponentInParent(typeof(IRigidbodyAccelerationProvider));
        //this will happen for colliders that are children of another
        //rigidbody
   
        if (p != null){
            return p.GetAccelerationAtPnt(pointOnGround, frm);
        }
        else{
            return Vector3.zero;
        }
    }
}
