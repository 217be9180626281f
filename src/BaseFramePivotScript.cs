using UnityEngine;

/// <summary>
/// Updates the reference baseframe to be located on the floor at the Focal Point.
/// The rotation <seealso cref="AnimationRecorderSingle.BaseFrameTrackingType" /> of the base frame is controlled by the Recorder.
/// </summary>
public class BaseFramePivotScript : MonoBehaviour {

    public Animator srcAnimator;

    public Transform hips;


    /// <summary>
    /// Sets the starting base-frame rotation. The first two modes set it locally, the
    /// fixed-direction mode sets it in world space.
    /// </summary>
    public void PreStartRecording(AnimationRecorderSingle rs) {
        if (rs.baseFrameTrackingType == AnimationRecorderSingle.BaseFrameTrackingType.Forward) {
            transform.localRotation = Quaternion.identity;
        } else if (rs.baseFrameTrackingType == AnimationRecorderSingle.BaseFrameTrackingType.ReverseForward) {
            transform.localRotation = Quaternion.Euler(0, 180, 0);
        } else if (rs.baseFrameTrackingType == AnimationRecorderSingle.BaseFrameTrackingType.UseFixedWorldDir) {
            // LookRotation needs a nonzero baseFrameFixedWorldDir.
            transform.rotation = Quaternion.LookRotation(rs.baseFrameFixedWorldDir.normalized, Vector3.up);
        } else {
            Debug.LogError("Unknown tracking type " + rs.baseFrameTrackingType);
        }
    }

    public void DoFixedUpdate(AnimationRecorderSingle rs) {
        var hipsPos = hips.position;
        // Projects the hips onto world y = 0, so the base frame stays on the floor under them.
        hipsPos.y = 0;
        transform.position = hipsPos;

        // Reapplied every step so that the world direction holds even if the parent turns.
        if (rs.baseFrameTrackingType == AnimationRecorderSingle.BaseFrameTrackingType.UseFixedWorldDir) {
            transform.rotation = Quaternion.LookRotation(rs.baseFrameFixedWorldDir.normalized, Vector3.up);
        }
    }
}
