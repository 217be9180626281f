/*
 * Test harness for ground detection. Each fixed step it moves a tray and the character's parent to
 * keep fixed offsets from a follow target. It then runs the ground manager over the hips and feet
 * and rotates the tray by the chosen ground's apparent-gravity rotation. Gizmos draw the chosen
 * ground larger than each effector ground.
 */
using System.Collections.Generic;
using UnityEngine;

public class TestInertialFrame : MonoBehaviour
{
    public ObservationCollectorSO modelDims;
    public float castDistance = 2.0f;
    public Transform followTarg;
    public float hipsColliderRadius = 0.3f;
    public LayerMask groundLayers;
    private InertialReferenceFrame baseFrm;

    public MultiBodyBodyPartMass hips;
    public FootRewardInfo[] feet;

    public float turningAngularVelocity;
    private GroundColliderManager testGroundManager;
    private TestHarnessPerBrainCalcApparentGravity perBrainFuncs;
    private GroundColliderManager.RigidBodyGroundData bestGroundData;

    public Transform tray;
    public Transform trayFollow;
    private Vector3 trayOffset;
    private Vector3 dudeOffset;
    /// <summary>
    /// Counts FixedUpdate calls and is passed to the ground calculation as the frame.
    /// </summary>
    private int frm ;
    // Start is called before the first frame update
    void Start()
    {
        baseFrm = new InertialReferenceFrame();
        hips.Init();
        List<MultiBodyBodyPartMass> extraFeet = new List<MultiBodyBodyPartMass>();

        // now the feet will be used to get added

        for (int i = 0; i < feet.Length; i++)
        {
           // Each foot's body-part mass is initialised before its reward info, and all feet join
           // the hips in the ground manager.
           feet[i].GetComponent<MultiBodyBodyPartMass>().Init();
           feet[i].Init(null, castDistance, groundLayers, null);
           extraFeet.Add(feet[i].GetComponent<MultiBodyBodyPartMass>());
        }

        testGroundManager = new GroundColliderManager();
        testGroundManager.Init(hips, extraFeet, modelDims.observationsData.data, hips.myColliderBoundsMinDimension);

        perBrainFuncs = new TestHarnessPerBrainCalcApparentGravity();
        perBrainFuncs.turningAngularVelocity = turningAngularVelocity;
        perBrainFuncs.hips = transform;
        // The offsets are captured once so the tray and the parent follow trayFollow rigidly.
        trayOffset = tray.position - trayFollow.position;
        dudeOffset = transform.parent.position - trayFollow.position;
    }

  private void FixedUpdate()
  {
    frm++;
    tray.position = trayFollow.position  + trayOffset;
    transform.parent.position = trayFollow.position + dudeOffset;
    GroundColliderManager.CalcedGroundDynamicsData dynData;
      // The previous best ground goes in and the new one comes out; it is null on the first call.
      testGroundManager.CalcAllPossibleGroundsAndPickBest(bestGroundData, perBrainFuncs, transform.position,
        castDistance,Vector3.zero, Vector3.zero, Vector3.up, Vector3.forward , groundLayers, frm, 
        out bestGroundData, out dynData);

      tray.rotation = bestGroundData.dynamicsData.apparentGravUp2gravUp_wld;

  }

  private void OnDrawGizmos()
  {
      if (testGroundManager != null)
      {
          if (bestGroundData != null)
          {
              // The chosen ground is drawn at 0.75 and each effector ground at 0.25.
              bestGroundData.DoDrawGizmos(0.75f);
          }
          foreach (var eGround in testGroundManager.allEffectorGrounds)
          {
              eGround.DoDrawGizmos(0.25f);
          }
      }
  }
}
