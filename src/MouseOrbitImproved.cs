/*
 * Orbits the camera around a target using the mouse. Start seeds yaw and pitch from the current
 * rotation and freezes rotation on any attached Rigidbody. Each LateUpdate then accumulates mouse
 * deltas, clamps pitch, zooms with the scroll wheel within limits, and pulls the camera in when
 * something blocks the line to the target. Nothing moves while target is null.
 */
using UnityEngine;

[AddComponentMenu("Camera-Control/Mouse Orbit with zoom")]
public class MouseOrbitImproved : MonoBehaviour {
 
    public Transform target = null;   //target can also be null now!
    public float distance = 5.0f;
     
    public float xSpeed = 120.0f;
    public float ySpeed = 120.0f;
 
    public float yMinLimit = -20f;
    public float yMaxLimit = 80f;
     
    public float distanceMin = .5f;
    public float distanceMax = 15f;
     
    private Rigidbody rigidbody;
     
    private float x = 0.0f;
    private float y = 0.0f;
     
    // Use this for initialization
    void Start () 
    {
        Vector3 angles = transform.eulerAngles;
        x = angles.y;
        y = angles.x;
         
        rigidbody = GetComponent<Rigidbody>();
         
        // Make the rigid body not change rotation
        if (rigidbody != null)
        {
            rigidbody.freezeRotation = true;
        }
    }
     
    void LateUpdate () {
        if (target)
        {
             // The yaw step grows with distance. An axis value of 0.1 with xSpeed 120 at distance
             // 5 gives 0.1*120*5*0.02 = 1.2 degrees.
             x += Input.GetAxis("Mouse X") * xSpeed * distance * 0.02f;
             y -= Input.GetAxis("Mouse Y") * ySpeed * 0.02f;
             Debug.Log(Input.GetAxis("Mouse X") * 10000 + "  " + 
                       Input.GetAxis("Mouse Y") * 10000);
             
            y = ClampAngle(y, yMinLimit, yMaxLimit);
             
            Quaternion rotation = Quaternion.Euler(y, x, 0);

            // A scroll of 0.1 shortens the distance by 0.5, and the result is kept within
            // distanceMin and distanceMax.
            distance = Mathf.Clamp(distance - Input.GetAxis("Mouse ScrollWheel") * 5, distanceMin, distanceMax);
 
            RaycastHit hit;
            // If something lies between target and camera, distance is set to the hit
            // distance. This happens after the clamp and carries into the next frame.
            if (Physics.Linecast (target.position, transform.position, out hit))
            {
                distance = hit.distance;
            }
            Vector3 negDistance = new Vector3(0.0f, 0.0f, -distance);
            Vector3 position = rotation * negDistance + target.position;
 
            transform.rotation = rotation;
            transform.position = position;
        }
    }
     
    /// <summary>
    /// Shifts the angle by a single 360 only when it lies beyond ±360, then clamps it. For example,
    /// 400 becomes 40, which lies inside the default -20..80 range.
    /// </summary>
    public static float ClampAngle(float angle, float min, float max)
    {
        if (angle < -360F)
        {
            angle += 360F;
        }
        if (angle > 360F)
        {
            angle -= 360F;
        }
        return Mathf.Clamp(angle, min, max);
    }
}
