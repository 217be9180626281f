/*
 * Picks one ground object from a weighted list, activates it and deactivates the rest, then gives
 * it a random heading and a bounded random tilt, applying the same rotation to the walls.
 * SetConfigAndChooseRandomGround and OnAcademyReset both run this choice through _ChooseRandom,
 * which records the chosen ground's pose in startPos and startRot. OnAgentReset restores that
 * pose, so a choice must have run first. When the chosen ground has an
 * IRigidbodyAccelerationProvider child, the tilt limit is cut to a tenth and the provider is told
 * to store its start state and to reset with the ground.
 */
using UnityEngine;

public class RandomGround : MonoBehaviour
{

    [System.Serializable]
    public class GroundOption
    {
        public GameObject groundMesh;
        public bool enabled = true;
        /// <summary>
        /// Relative chance of being picked; only the weights of enabled options are summed into the
        /// total.
        /// </summary>
        public float weight = 1f;
    }

    [System.Serializable]
    public class Data
    {
        //no curved ground
        public float maxTilt_deg;
        public GroundOption[] grounds;
    }

    public Data settings;
    public Transform walls;
    public Transform currentGround;
    public float dbgTiltFromVertical;

    //board must be at it's own origin
    Vector3 startPos;  
    /// <summary>
    /// Hold their default values until _ChooseRandom runs, so OnAgentReset before any choice moves
    /// the ground to the origin with no rotation.
    /// </summary>
    Quaternion startRot;

    const string Ground = "ground";   // tag in inspector, root of board
    

    public void Init(BugCrawlerAgent agent)
    {
        for (int i = 0; i < settings.grounds.Length; ++i)
        {
            if (settings.grounds[i].enabled == false)
                continue;

            RandomGround rg = settings.grounds[i].groundMesh.GetComponentInParent<RandomGround>();

            Collider[] cldrs = settings.grounds[i].groundMesh.GetComponentsInChildren<Collider>(true);
            foreach (Collider c in cldrs)
            {
            }
        }
    }


    
    public void Validate(LayerMask groundLayers)
    {
        for (int i = 0; i < transform.childCount; ++i)
        {
            Transform t = transform.GetChild(i);
            Transform[] allChildren = t.GetComponentsInChildren<Transform>(true);
            foreach (Transform childTransform in allChildren)
            {
            }

        }
    }

    // changes does atween board choice
    public void SetConfigAndChooseRandomGround(RandomGround.Data newData)
    {
        // Outside play mode the new settings are not stored at all.
        if (Application.isPlaying == false)
            return;

        settings = newData;
        _ChooseRandom();
    }
    
    // change does between episodes
    [ContextMenu("RandomRot")]
    public void OnAcademyReset()
    {
        _ChooseRandom();
    }

    public void OnAgentReset()
    {
        currentGround.localPosition = startPos;
        currentGround.localRotation = startRot;

        // Runs after the ground pose is restored, so the provider resets against the restored
        // pose.
        IRigidbodyAccelerationProvider body = (IRigidbodyAccelerationProvider) currentGround.GetComponentInChildren(typeof(IRigidbodyAccelerationProvider));
        if (body != null)
            body.OnAgentReset();
    }

    void _ChooseRandom()
    {
        // select random board
        float total = 0f;
        for (int i = 0; i < settings.grounds.Length; ++i)
        {
            if (settings.grounds[i].enabled)
                total += settings.grounds[i].weight;
        }

        int idx = -1;
        float cumSum = 0f;
        // Example with enabled weights 1 and 3: total is 4, and r = 2.5 fails the first band
        // [0,1), moves cumSum to 1, then falls in [1,4), so idx is 1.
        float r = Random.Range(0f, total);
        for (int i = 0; i < settings.grounds.Length; ++i)
        {
            if (settings.grounds[i].enabled == false)
                continue;
            if (r >= cumSum && r < cumSum + settings.grounds[i].weight)
            {
                idx = i;
                break;
            }
            cumSum += settings.grounds[i].weight;
        }
        // idx stays -1 if r lands exactly on total or every weight is zero. The fallback then
        // takes the first enabled option, or index 0 if none is enabled.
        if (idx == -1)
        {
            idx = 0;
            for (int i = 0; i < settings.grounds.Length; ++i)
            {
                if (settings.grounds[i].enabled)
                {
                    idx = i;
                    break;
                }
            }
        }

        // level the chosen board and recall it's start conditions
        for (int i = 0; i < settings.grounds.Length; ++i)
        {
            // Matches by mesh, so every entry sharing the chosen mesh is treated as chosen.
            if (settings.grounds[i].groundMesh == settings.grounds[idx].groundMesh)
            {
                GroundOption g = settings.grounds[i];
                currentGround = g.groundMesh.transform;

                IRigidbodyAccelerationProvider body = (IRigidbodyAccelerationProvider) currentGround.GetComponentInChildren(typeof(IRigidbodyAccelerationProvider));

                g.groundMesh.SetActive(true);

                // With a provider present a 20 degree limit becomes 2 degrees.
                float maxTilt_deg = settings.maxTilt_deg;
                // animal body model 
                if (body != null)
                    maxTilt_deg *= .1f;

                Quaternion tilt = Quaternion.identity;
                Quaternion heading = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

                Quaternion tiltForward = Quaternion.Euler(Random.Range(-maxTilt_deg, maxTilt_deg), 0f, 0f);
                Quaternion tiltSide = Quaternion.Euler(0f, 0f, Random.Range(-maxTilt_deg, maxTilt_deg));

                // we first tilt the ground in place so the legs will lay flat on it
                // we then twist the ground heading
                
                // apply tilt before heading
                tilt = tiltSide * tiltForward * heading;

                // Heading turns about the up axis and is applied first, so this angle reflects
                // only the two tilts.
                dbgTiltFromVertical = Vector3.Angle(tilt * Gravity.up, Gravity.up);
                
                g.groundMesh.transform.localRotation = tilt;
                // Walls take the same rotation so they stay aligned with the tilted ground.
                walls.localRotation = tilt;

                // Captured after the rotation is set, so later resets return to this tilted pose
                // rather than to a level one.
                startPos = g.groundMesh.transform.localPosition;
                startRot = g.groundMesh.transform.localRotation;
            }
            else
            {
                settings.grounds[i].groundMesh.SetActive(false);
            }
        }

        IRigidbodyAccelerationProvider i_body = (IRigidbodyAccelerationProvider) currentGround.GetComponentInChildren(typeof(IRigidbodyAccelerationProvider));
        if (i_body != null)
        {
            i_body.RememberStartConditionsAndStep();
        }
    }

}
