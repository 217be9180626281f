/*
 * Marker component whose Start asserts that no RewarderGetup sits on the same GameObject.
 */
using UnityEngine;

public class RewarderGetupMetaEndPoseClip : MonoBehaviour
{
    void Start()
    {
        Debug.Assert(GetComponent<RewarderGetup>() == null);
    }
}
