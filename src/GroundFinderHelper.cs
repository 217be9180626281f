using System.Collections.Generic;

using UnityEngine;
using System.Text;


// Perhaps this can be used elewhere, but currently it's just used as code-collapsing for the inertial reference frame updates.
// in the future we may wish to derive multiple references frames that bias differently in the mid-air.
public class GroundFinderHelper
{
   /// <summary>
   /// One ground contact: the collider hit, the contact point and normal, and the foot height.
   /// </summary>
   public struct GroundAndPoint
   {
      public Collider ground;
      public Vector3 point;
      public Vector3 normal;
      public float footHeight;
   }

   List<GroundAndPoint> groundColliders = new List<GroundAndPoint>();

   public StringBuilder calcPivotLog = new StringBuilder();


   public BugCrawlerAgent agent;
   public BugCrawlerAgentPerBrainData brainData;
   public LifecycleTracker stepTracker;

   /// <summary>
   /// Stores the agent, brain data and step tracker. It must be called before anything reads these
   /// fields.
   /// </summary>
   public void Init(BugCrawlerAgent ag, BugCrawlerAgentPerBrainData pbd, LifecycleTracker st)
   {
      agent = ag;
      brainData = pbd;
      stepTracker = st;
   }
}
