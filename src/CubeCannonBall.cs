using UnityEngine;

public class CubeCannonBall : MonoBehaviour {

    private float startTime;

	// Use this for initialization
	private void Start () {
        startTime = Time.time;
    }
	
	// Update is called once per frame
	private void Update ()
    {
		// Each cube removes itself 5 seconds after its first frame.
		if ( (Time.time - startTime) > 5)
        {
            Destroy(gameObject);
        }

    }
}
