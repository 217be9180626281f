/*
 * While the t key is held, spawns a cube prefab one unit forward, up and right of this object and
 * launches it at speed 30 toward a point half a unit above the head of the BugCrawlerAgent found
 * in Start. Update dereferences that agent, so Start must run first.
 */
using UnityEngine;

public class CubeCannon : MonoBehaviour
{
    public GameObject cubePrefab;

    public  float  timeBetweenShots = 0.35f; 

    private float               timeOfLastShot;
    protected BugCrawlerAgent   agent;

    // Start is called before the first frame update
    public void Start()
    {
        agent = (BugCrawlerAgent)FindObjectOfType(typeof(BugCrawlerAgent));
    }

    public void Update()
    {
        // timeOfLastShot starts at 0, so the first shot waits until Time.time passes
        // timeBetweenShots.
        if ( Input.GetKey("t") && (Time.time - timeOfLastShot > timeBetweenShots) )
        {
            GameObject  go  = GameObject.Instantiate(cubePrefab) as GameObject;

            Vector3     p   = transform.position + transform.forward + transform.up + transform.right;
            
            Transform head  = agent.data.bugController.GetHead().transform;
            Vector3 targetPosition = head.position + Vector3.up * 0.5f; // Transform it up a bit

            Vector3     vectorToTarget  = (targetPosition - p).normalized;
            Vector3     v   = vectorToTarget * 30;

            go.transform.position       =   p;
            go.GetComponent<Rigidbody>().velocity  =   v;

            timeOfLastShot = Time.time;
        }
    }


}
