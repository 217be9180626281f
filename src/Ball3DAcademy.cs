using UnityEngine;
using MLAgents;

public class Ball3DAcademy : Academy 
{
  /// <summary>
  /// Reset the parameters when the Reset() method is called.
  /// </summary>
  public override void AcademyReset()
  {
        // Gravity is negated so a positive "gravity" parameter pulls downward.
        Physics.gravity = new Vector3(0, -resetParameters["gravity"], 0);

    }

    /// <summary>
    /// Done before taking env step.
    /// </summary>
    public override void AcademyStep()
    {
  }

}
