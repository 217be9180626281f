/*
 * Reports fixed kinematics set in the inspector and registers with RigidBodyPlatformStepper while
 * enabled. Velocity, angular velocity, acceleration and jerk are returned as set, whatever the
 * point or frame; only point velocity depends on the point. Stepping and reset methods do nothing,
 * so the values change only when edited.
 */
using UnityEngine;

public class TestHarnessRigidBody : MonoBehaviour, IRigidbodyAccelerationProvider, IKinematicRigidbodyVelocityProvider {


    public Vector3 velo;
    public Vector3 angVelo;
    public Vector3 acc;
    public Vector3 jerk;

    public void Validate(){

    }

    public void OnEnable(){
        RigidBodyPlatformStepper.RegisterPlatform(this);
    }

    public void OnDisable(){
        RigidBodyPlatformStepper.UnregisterPlatform(this);
    }

    public void RememberStartConditionsAndStep(){
        
    }

    private void Awake(){
       
    }

    public void OnAgentReset(){
        
    }

    public Vector3 GetVelocity(int frm){
        return velo;
    }

    public Vector3 GetVelocityAtPoint(Vector3 point, int frm){
        // Adds angVelo × (point − position); for example, angVelo (0,0,1) at offset (1,0,0) adds
        // (0,1,0).
        return VelocityUtils.GetVelocityAtPointOnBody_wld(transform.position, velo, angVelo, point);
    }

    public Vector3 GetAngularVelocity(int frm){
        return angVelo;
    }

    public Vector3 GetAccelerationAtPnt(Vector3 point_wld, int frm){
        return acc;
    }

    public Vector3 GetApparentGravity(Vector3 pnt_wld, int frmNum, out Vector3 calcedGravityDir_wld, out float calcedGravityStrength, out Vector3 grndAcc_wld, out Vector3 grndJerk_wld){
        // Always falls back to Gravity.down, because no previous direction is remembered here.
        VelocityUtils.CalcApparentGravity(this, pnt_wld, Gravity.down, out calcedGravityDir_wld, out calcedGravityStrength, out grndAcc_wld, out grndJerk_wld, frmNum);
        return calcedGravityStrength * calcedGravityDir_wld;
    }

    public Quaternion CalculateGravUp2ApparentGravityUpRotation(Vector3 apparentGravityUp_wld){
        // Vector3.down is the fixed reference for the flip axis when the apparent up is opposite
        // gravity up.
        return VelocityUtils.CalculateGravUp2ApparentGravityUpRotation(apparentGravityUp_wld, Vector3.down);
    }

    public void StepFrame(int frm){
      
    }

    public void GetAccelerationAndJerkAtPoint(Vector3 point_wld, out Vector3 acc_wld, out Vector3 jerk_wld, int frm){
        acc_wld = acc;
        jerk_wld = jerk;
    }
}
