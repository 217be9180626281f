// Stand-in for FinalIK (RootMotion.FinalIK.FullBodyBipedIK): keeps the hand effectors' targets and weights; no IK is solved.
using System;
using UnityEngine;

namespace RootMotion.FinalIK {
  public class FullBodyBipedIK : MonoBehaviour {
    public IKSolverFullBodyBiped solver = new IKSolverFullBodyBiped();
  }

  [Serializable]
  public class IKSolverFullBodyBiped {
    public IKEffector leftHandEffector = new IKEffector();
    public IKEffector rightHandEffector = new IKEffector();
  }

  [Serializable]
  public class IKEffector {
    public Transform target;
    public float positionWeight;
  }
}
