/*
 * Renders a view from the bug's hips looking along apparent gravity, for use as observations. Init
 * wires the agent, keeps the camera disabled so it renders only on demand, and reads the minimum
 * height from the observation settings' maxLegLength. DoRender places the camera at the hips
 * centre, lifted away from gravity when too close to the base-frame pivot. It then draws two
 * passes: ground plus feet, then feet alone.
 */
using MLAgents;
using UnityEngine;

public class DownCamera : MonoBehaviour {
    public RenderTexture targetRenderTexture;

    [System.NonSerialized]
    public BugCrawlerAgent agent;
    public bool camDisabled;
    public Camera depthCamera;

    public LayerMask groundLayers;
    public LayerMask footLayers;

    private Shader _depthShader;
    private Shader _footShader;

    private float minHeightFromGround;


    private bool _initialized = false;

    [ContextMenu("Configure")]
    public void Init(Transform aa, BugCrawlerAgent agent) {
        // _initialized is set even when camDisabled makes Init leave early, in which case agent
        // stays unset.
        _initialized = true;
        if (camDisabled) {
            gameObject.SetActive(false);
            return;
        }

        this.agent = agent;

        depthCamera = GetComponent<Camera>();
        // Kept disabled so Unity never renders it automatically; only the RenderWithShader calls
        // in DoRender produce images.
        depthCamera.enabled = false;
        depthCamera.depthTextureMode = DepthTextureMode.Depth;
        depthCamera.SetReplacementShader(Shader.Find("Custom/DepthShader2"), null);
        _depthShader = Shader.Find("Custom/DepthShader2");
        _footShader = Shader.Find("Custom/FootShader");

        minHeightFromGround = agent.currentBrainData.brainConfig.observationsCollector.observationsData.data.maxLegLength;

        int totalCams = agent.agentParameters.agentRenderTextures.Count;

        bool usingCameraObservations = agent.brain.brainParameters.cameraResolutions.Length > 0;
    }

    Vector3 db_pos;

    private void OnDrawGizmos() {
        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(db_pos, 0.1f);
    }

    public void DoRender() {
        Vector3 hipsPosition = agent.data.bugController.hips.transform.TransformPoint(agent.data.bugController.hips.myColliderBoundsCenter_local);
        int frm = agent.stepTracker.frameCounter;
        InertialReferenceFrame inrtlRefFrm = agent.currentBrainData.GetBaseFrame(frm);
        Vector3 aaGravity = inrtlRefFrm.GetApparentGravityDirectionWld(frm);
        Vector3 jumpPointDirection = -aaGravity;

        Vector3 forward = inrtlRefFrm.GetBaseFrameForward_Wld(frm);

        Quaternion cameraRotation;


        Vector3 pelvisPos = inrtlRefFrm.GetBaseFramePivot_wld(frm);

        // Plain distance from the base-frame pivot to the hips centre, compared below with the
        // leg-length minimum.
        float sqrDistPelvisToHips = (hipsPosition - pelvisPos).magnitude;


        // If we are under the min jump height, start "double jumping" so instead of rendering from 
        // the hips, render from a point at least x units from the hips (and its not hitting anything)
        if (sqrDistPelvisToHips < minHeightFromGround) {
            float correctionNeeded = minHeightFromGround - sqrDistPelvisToHips;

            float radius = agent.data.bugController.hips.myColliderBoundsMinDimension;

            RaycastHit hit;
            // Sweeps a sphere as wide as the hips' smallest bound along the lift direction; if
            // ground is hit first, the lift stops at the hit, e.g. a need of 0.2 with a hit at
            // 0.15 lifts only 0.15.
            if (Physics.SphereCast(hipsPosition, radius, jumpPointDirection, out hit, correctionNeeded, groundLayers)) {
                correctionNeeded = hit.distance;
            }

            hipsPosition += jumpPointDirection * correctionNeeded;
        }

        db_pos = hipsPosition;


        // Looks along apparent gravity, with base-frame forward as the image's up direction.
        cameraRotation = Quaternion.LookRotation(aaGravity, forward);

        transform.position = hipsPosition;
        transform.rotation = cameraRotation;

        // Note the order of these is important! The backgound color and leg color both set the
        // stencil buffer. 

        // Flood stencil buffer with 0s
        depthCamera.clearFlags = CameraClearFlags.Color;
        depthCamera.cullingMask = groundLayers | footLayers;
        depthCamera.RenderWithShader(_depthShader, null);

        // Color legs with 1s
        depthCamera.clearFlags = CameraClearFlags.Nothing;
        depthCamera.cullingMask = footLayers;
        depthCamera.RenderWithShader(_footShader, null);
    }
}
