using UnityEngine;

/// <summary>
/// This is an object I created to help track down a bug where I
/// was trying to sample the animation clip at the first frame but I was getting the last animation frame rotation, instead
/// Setting DoStuff to true trys to set the animation to the beginning, then Debug.Break() to avoid any future changes.
/// then I print the quat, but it prints the last frame animation rotation, not the first frame!
/// </summary>
public class AnimatorMover : MonoBehaviour
{
    public bool doStuff;
    public float normalizedTime;
    [ContextMenu("print quat")]
    void PrintQuat()
    {
        Debug.Log(transform.localRotation.ToString("f5"));
    }


    int cnt;
    [ContextMenu("Do Stuff")]

    void DoStuff()
    {
        doStuff = true;
        var anim = GetComponent<Animator>();

        transform.position = Vector3.zero;
        transform.rotation = Quaternion.identity;
        // Starts the state at normalized time 0 on all layers. The tiny Update applies that pose
        // without visibly advancing it.
        anim.Play("FallIntoForwardRoll", -1, 0);
        anim.playbackTime = 0;
        normalizedTime = 0;
        anim.SetFloat("NormalizedTime", 0);
        anim.Update(1e-9f);
        anim.playbackTime = 0;

        Debug.Log("Starting to Play");
        // Disabling the Animator keeps it from overwriting the forced sample.
        anim.enabled = false;

        Debug.Break();
    }
    void FixedUpdate()
    {
        // Starts by itself at frame 10 if the context menu was not used.
        if(doStuff == false && Time.frameCount == 10)
        {
            DoStuff();
        }


        if (doStuff)
        {
            cnt++;
            // Pauses the editor on the third fixed step after DoStuff.
            if(cnt == 3)
            {
                Debug.Break();
            }
            var anim = GetComponent<Animator>();


            normalizedTime += Time.fixedDeltaTime;
            anim.SetFloat("NormalizedTime", normalizedTime);

        }
    }
}
