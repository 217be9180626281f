/*
 * Tracks a foot for ground sensing. Init clones foot-layer materials, sizes a sphere-cast radius
 * and computes one shared center and radius over the box-corner points of every part in footParts.
 * FixedUpdate tints the cloned material by GroundContact state. The height query sphere-casts
 * along apparent gravity and caches the result per frame and direction, so later calls and
 * GetHitContactNormal reuse it. Init must run before these, since it sets footCollider,
 * sphereRadius, groundLayers and maxModelDim.
 */
using UnityEngine;

using Collider = UnityEngine.Collider;


using MLAgents;


public class FootRewardInfo : MonoBehaviour {
    #region Components that needed to be set
    #region Not required, here for debugging
    /// <summary>
    /// These parts' corner points are pooled for the shared center; each part computes its own
    /// corners once through CalcLocalPoints.
    /// </summary>
    public FootRewardInfo[] footParts;
    private Vector3[] cornerPoints_local = null;
    #endregion

    #endregion

    public void Init(DownCamera ag, float maxModelDimm, LayerMask groundLayerrs, BugCrawlerAgentPerBrainData ppd) {
		_initialized = true;
        groundCam = ag;
        perBrainData = ppd;
        myGroundContact = GetComponent<GroundContact>();
        // Each renderer on a foot layer gets its own copy of the material, so the color set in
        // FixedUpdate changes only this foot.
        if(this.groundCam!=null) {
            MeshRenderer[] footRends = GetComponentsInChildren<MeshRenderer>();
            for(int i=0;i<footRends.Length;i++) {
                if( ((int)groundCam.footLayers & (1<<footRends[i].gameObject.layer)) != 0 ) {
                    footMat = new Material( footRends[i].sharedMaterial );
                    footRends[i].sharedMaterial = footMat;
                }
            }
        }

        MultiBodyBodyPartMass footBPM = GetComponent<MultiBodyBodyPartMass>();
        Collider[] footCols = GetComponentsInChildren<Collider>();
        // The first collider found under this object is taken as the foot collider.
        footCollider = footCols[0];
        var sz = footCollider.bounds.extents;
        // Example: extents (0.1, 0.05, 0.2) give a radius of 0.75 × 0.05 = 0.0375.
        sphereRadius = Mathf.Min( sz.x, sz.y, sz.z )*0.75f;
        this.groundLayers = groundLayerrs;
        this.maxModelDim = maxModelDimm;

        foreach(var part in footParts) {
            for(int i=0;i<part.footParts.Length;i++) {
            }
        }

        {
            //Compute the shared center and max radius over the corner points of all the feet
            //together, so it doesn't have to be duplicated for each limb
            for(int i=0;i<footParts.Length;i++) {
                footParts[i].CalcLocalPoints();
            }

            // Each part contributes eight corners, so two parts average 16 world points; the
            // radius is the largest distance from that average to any of those points.
            Vector3 pt_wld_avg = Vector3.zero;
            int pt_cnt = 0;
            for(int i=0;i < footParts.Length;i++){
                var xfm = footParts[i].transform;
                var cnrs_loc = footParts[i].cornerPoints_local;
                for(int k=0;k<cnrs_loc.Length;k++) {
                    var p_loc = cnrs_loc[k];
                    pt_wld_avg += xfm.TransformPoint(p_loc);
                    pt_cnt += 1;
                }
            }
            pt_wld_avg /= pt_cnt;

            float maxRad = 0;
            for(int i=0;i<footParts.Length;i++) {
                var xfm = footParts[i].transform;
                var cnrs_loc = footParts[i].cornerPoints_local;
                for(int k=0;k<cnrs_loc.Length;k++) {
                    var p_loc = cnrs_loc[k];
					maxRad = Mathf.Max( maxRad, Vector3.Distance(pt_wld_avg, xfm.TransformPoint(p_loc)) );
                }
            }
            // The center is stored in this object's local space so that GetFootCenter_wld follows
            // the foot as it moves; the radius is in world units as measured at Init.
            _cachedFootCenterLocal  = transform.InverseTransformPoint( pt_wld_avg );
            _cachedFootCenterRadius = maxRad;
        }
    }

	/// <summary>
	/// The first child collider must be a BoxCollider, since it is cast directly. Corners are built
	/// in the collider's local space from center ± size/2, then carried through world space into
	/// this part's local space.
	/// </summary>
	private void CalcLocalPoints() {
		//if already calculated, just return
        if(cornerPoints_local != null) return;

		Collider[] footCols = GetComponentsInChildren<Collider>();
        footCollider = footCols[0];
		var feetBounds = footCollider.bounds;
		var maxExtentsFeet = feetBounds.extents;
		BoxCollider feetCol = (BoxCollider)footCollider;
		cornerPoints_local = new Vector3[8];

		// Indexes 0 and 1 are opposite corners; 2 to 7 take the remaining mixes of their
		// coordinates.
		var lowCornerLoc = cornerPoints_local[0] = (feetCol.center - feetCol.size/2);
		var hghCornerLoc = cornerPoints_local[1] = (feetCol.center + feetCol.size/2);
		cornerPoints_local[2] = new Vector3(lowCornerLoc.x, lowCornerLoc.y, hghCornerLoc.z);
		cornerPoints_local[3] = new Vector3(lowCornerLoc.x, hghCornerLoc.y, lowCornerLoc.z);
		cornerPoints_local[4] = new Vector3(hghCornerLoc.x, lowCornerLoc.y, lowCornerLoc.z);
		cornerPoints_local[5] = new Vector3(lowCornerLoc.x, hghCornerLoc.y, hghCornerLoc.z);
		cornerPoints_local[6] = new Vector3(hghCornerLoc.x, lowCornerLoc.y, hghCornerLoc.z);
		cornerPoints_local[7] = new Vector3(hghCornerLoc.x, hghCornerLoc.y, lowCornerLoc.z);
		for(int i=0;i<cornerPoints_local.Length;i++) {
			cornerPoints_local[i] = transform.InverseTransformPoint(
                ((BoxCollider)feetCol).transform.TransformPoint( cornerPoints_local[i] )
            );
		}
	}

	#region Physics
	/// <summary>
	/// Dark green while GroundContact reports touching ground, bright green otherwise; nothing
	/// happens without a cloned material or a GroundContact.
	/// </summary>
	void FixedUpdate() {
        if( footMat != null ) {
            if(myGroundContact==null) myGroundContact = GetComponent<GroundContact>();
            if(myGroundContact==null) return;
            if( myGroundContact.touchingGround ) {
                footMat.SetColor("_Color", new Color(0.0f,0.5f,0.0f) );
            }
            else {
                footMat.SetColor("_Color", new Color(0.0f,1f,0.0f));
            }
        }
    }

    public Vector3 GetHitContactNormal(int frm) {
        // Logs when the last cast found no ground, but still returns the stored normal.
        if(groundCollider == null) {
            Debug.LogError("Should not GetHitContactNormal when there was no ground hit.");
        }
        return grountHitContactNormal;
    }

    public Vector3 GetFootCenter_wld() { return transform.TransformPoint( _cachedFootCenterLocal ); }
    public float GetFootRadius() { return _cachedFootCenterRadius; }

    /// <summary>
    /// Casts only when the frame or the gravity direction has changed. The fields start at frame 0
    /// and a zero vector, so a first call with a nonzero direction always casts.
    /// </summary>
    public bool GetHeightAboveGroundAndGroundCollider_DEPR(int frameCnt, Vector3 apparentGravityDown, out float heightAboveGround, out Collider collider, out Vector3 myGroundPoint) {
        if(frameCnt != lastFrameRaycast || lastApparentGravityDown != apparentGravityDown ) {
            lastFrameRaycast = frameCnt;
            lastApparentGravityDown = apparentGravityDown;
            var bndsFeet = footCollider.bounds;
            var castOrigin = bndsFeet.center; //including offsets from the bounds being in global space and the skewing
            float supposedLength = maxModelDim;
			RaycastHit hit;
            bool badHit;
            // The cast length is maxModelDim. On a miss, the height is reported as that length,
            // the collider as null and the ground point as the cast origin.
            bool h = PhysicsUtils.SphereCastBidirectional(castOrigin, sphereRadius, apparentGravityDown, out hit, supposedLength, groundLayers, out badHit);

            if(h) {
                HeightAboveGround = heightAboveGround = hit.distance;
				groundCollider = collider = hit.collider;
                myGroundPoint = groundPoint = hit.point;
                grountHitContactNormal = hit.normal;
                return true;
            } else {
                HeightAboveGround = heightAboveGround = supposedLength;
				this.groundCollider = collider = null;
                myGroundPoint = groundPoint = castOrigin;
                grountHitContactNormal = hit.normal;
                return false;
            }
        }
        else {
            // The cached path returns the stored values, and reports success only when the last
            // cast hit a collider.
            heightAboveGround = HeightAboveGround;
            collider = groundCollider;
            myGroundPoint = groundPoint;
            return collider != null ;
        }
    }
    #endregion //Physics
    

    private DownCamera groundCam;
    private BugCrawlerAgentPerBrainData perBrainData;
    private GroundContact myGroundContact;
    private Material footMat;
    private float HeightAboveGround;
    private Collider footCollider;
    private float sphereRadius;

    float maxModelDim;
    LayerMask groundLayers;
    private Vector3 _cachedFootCenterLocal;
    private float _cachedFootCenterRadius;
    int lastFrameRaycast;
    Vector3 lastApparentGravityDown;
	Collider groundCollider = null;
    Vector3 groundPoint = Vector3.zero;
    Vector3 grountHitContactNormal;
    bool _initialized = false;
}
