/*
 * Flags what to observe for a body part; Awake caches the Rigidbody only when velocity is
 * included.
 */
using UnityEngine;


public class ObservationEffectorBodyPart : MonoBehaviour
{
    public Rigidbody rb;
    public bool includeRotation;
    public bool includeVelocity;
    void Awake()
    {
        if (includeVelocity)
        {
            rb = GetComponent<Rigidbody>();
        }
        
    }
}
