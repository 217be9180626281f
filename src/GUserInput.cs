/*
 * Turns keyboard and mouse state into a State object that the agent reads each physics step. Each
 * key maps to a ButtonPress that latches using the agent's stepTracker frame. A ButtonPress is
 * cleared after a timeout of about half a second of fixed steps. Update polls the keys every
 * render frame. FlushUserInputBuffer_FixedUpdate polls them again, clears the jump latch and
 * rebuilds the camera-relative move vector scaled by walk or run speed. The getup and carry
 * presses are accepted only in specific brain states.
 */
using UnityEngine;

public class GUserInput : MonoBehaviour
{
    [System.Serializable]
    public class ButtonPress
    {
        public string name;
        public bool pressed;
        public int framePressed;
        public int delayFramesUntilCanBePressedAgain;
        public int timeout_frames;// frames after which button is forced to reset

        public ButtonPress(string nm, int delayBetweenPresses_frames, int timeOut_frms)
        {
            name = nm;
            delayFramesUntilCanBePressedAgain = delayBetweenPresses_frames;
            pressed = false;
            // -1 marks a button that has not been pressed.
            framePressed = -1;
            timeout_frames = timeOut_frms;
        }

        public void ResetIfTimedOut(int frm)
        {
            if (pressed)
            {
                // Example: with a 25-frame timeout, a press at frame 100 is cleared at frame 126.
                if ((frm - framePressed) > timeout_frames)
                {
                    pressed = false;
                    framePressed = -1;
                }
            }
        }

        /// <summary>
        /// Release and timeout reset framePressed to -1, so this delay only blocks a re-press after
        /// ConsumeForcedGetup, which keeps framePressed. Example: with delay 10 and a press at
        /// frame 50, the next press is allowed from frame 61.
        /// </summary>
        public bool IsReady(int frm)
        {
            if ((frm - framePressed) > delayFramesUntilCanBePressedAgain)
            {
                return true;
            }
            return false;
        }

        public void PressButton(int frm)
        {
            // While held, framePressed keeps the first press frame, so the timeout counts from
            // that press.
            if (pressed)
                return;// do nothing, it's already pressed

            if (IsReady(frm))
            {
                framePressed = frm;
                pressed = true;
            }
        }

        public void ReleaseButton()
        {
            pressed = false;
            framePressed = -1;
        }
    }

 

    [System.Serializable]
    public class State
    {
        public Vector3 move;
        public Vector3 moveRawInputH;
        public Vector3 moveRawInputV;
        public Vector2 superRawInput;
        public Vector3 lookPos;

        public bool crouch;
        public bool isStrafing;
        public bool climb;

        public ButtonPress btnForceEmergencyGetup;
        public ButtonPress btnCarry;
        public ButtonPress btnTuck;
        public ButtonPress btnExtend;
        public ButtonPress btnStarPose;
        public ButtonPress btnJump;
        public ButtonPress btnMoveforward;
        public ButtonPress btnMoveBackward;
        public ButtonPress btnMoveLeft;
        public ButtonPress btnMoveRight;
        public ButtonPress btnStrafe;

        public int actionIndex;

        /// <summary>
        /// Every button shares the timeout; action buttons wait 10 frames between presses and
        /// movement buttons wait 0.
        /// </summary>
        public State(int timeout_frms)
        {
            btnForceEmergencyGetup = new ButtonPress("EmergencyGetupBtn", 10, timeout_frms);
            btnCarry = new ButtonPress("CarryBtn", 10, timeout_frms);
            btnTuck = new ButtonPress("TuckBtn", 10, timeout_frms);
            btnExtend = new ButtonPress("ExtendBtn", 10, timeout_frms);
            btnStarPose = new ButtonPress("StartPoseBtn", 10, timeout_frms);
            btnJump = new ButtonPress("JumpBtn", 10, timeout_frms);
            btnMoveforward = new ButtonPress("ForwardBtn", 0, timeout_frms);
            btnMoveBackward = new ButtonPress("BackBtn", 0, timeout_frms);
            btnMoveLeft = new ButtonPress("LeftBtn", 0, timeout_frms);
            btnMoveRight = new ButtonPress("RightBtn", 0, timeout_frms);
            btnStrafe = new ButtonPress("StrafeBtn", 0, timeout_frms);
        }

        public void ConsumeForcedGetup()
        {
            // framePressed is left set, so the 10-frame delay applies before the next G press.
            btnForceEmergencyGetup.pressed = false;
        }
    }




    private BugCrawlerAgent agent;
    public bool alwaysInClimbing;    
    public bool walkByDefault;
    public bool canCrouch = true;

    bool jumpTriggered;

    public State state;

    public Transform myCam;

    int frameStamp;

    void Awake()
    {
        agent = GetComponent<BugCrawlerAgent>();
        myCam = GameObject.FindGameObjectWithTag("MainCamera").transform;
        // The timeout is 0.5 s expressed in fixed steps, truncated; for example, a fixedDeltaTime
        // of 0.02 gives 25 frames.
        state = new State((int)(.5f/UnityEngine.Time.fixedDeltaTime));
    }
    protected virtual void Update()
    {
        _ProcessKekpresses();
    }

    void _ProcessKekpresses()
    {
        int frm = agent.stepTracker.frameCounter;

        // Timeouts run first, so a key held past its timeout is cleared here and re-pressed below
        // with a new frame.
        state.btnForceEmergencyGetup.ResetIfTimedOut(frm);
        state.btnCarry.ResetIfTimedOut(frm);
        state.btnTuck.ResetIfTimedOut(frm);
        state.btnExtend.ResetIfTimedOut(frm);
        state.btnStarPose.ResetIfTimedOut(frm);
        state.btnJump.ResetIfTimedOut(frm);

        state.btnMoveforward.ResetIfTimedOut(frm);
        state.btnMoveBackward.ResetIfTimedOut(frm);
        state.btnMoveLeft.ResetIfTimedOut(frm);
        state.btnMoveRight.ResetIfTimedOut(frm);
        state.btnStrafe.ResetIfTimedOut(frm);

        //if user presses 'g', get up
        if (Input.GetKeyDown(KeyCode.G) && agent.currentBrainData.brainConfig.stateName.Equals("getup"))
        {
            // G is never released on key-up; it clears only through ConsumeForcedGetup or the
            // timeout.
            state.btnForceEmergencyGetup.PressButton(agent.stepTracker.frameCounter);
        }
        if (Input.GetKey(KeyCode.F))
        {
            state.btnTuck.PressButton(agent.stepTracker.frameCounter);
        }
        else
        {
            state.btnTuck.ReleaseButton();
        }

        if (Input.GetKey(KeyCode.R))
        {
            state.btnExtend.PressButton(agent.stepTracker.frameCounter);
        }
        else
        {
            state.btnExtend.ReleaseButton();
        }

        if (Input.GetKey(KeyCode.Q))
        {
            state.btnStarPose.PressButton(agent.stepTracker.frameCounter);
        }
        else 
        {
            state.btnStarPose.ReleaseButton();
        }

        if (Input.GetKey(KeyCode.V))
        {
            // Holding V outside the "walk" state neither presses nor releases, so an earlier press
            // lasts until its timeout.
            if (agent.currentBrainData.brainConfig.stateName.Equals("walk"))
            {
                state.btnCarry.PressButton(agent.stepTracker.frameCounter);
            }
        }
        else
        {
            state.btnCarry.ReleaseButton();
        }


        if (Input.GetKey(KeyCode.W))
        {
            state.btnMoveforward.PressButton(agent.stepTracker.frameCounter);
        }
        else
        {
            state.btnMoveforward.ReleaseButton();
        }

        if (Input.GetKey(KeyCode.S))
        {
            state.btnMoveBackward.PressButton(agent.stepTracker.frameCounter);
        }
        else
        {
            state.btnMoveBackward.ReleaseButton();
        }

        if (Input.GetKey(KeyCode.A))
        {
            state.btnMoveLeft.PressButton(agent.stepTracker.frameCounter);
        }
        else
        {
            state.btnMoveLeft.ReleaseButton();
        }

        if (Input.GetKey(KeyCode.D))
        {
            state.btnMoveRight.PressButton(agent.stepTracker.frameCounter);
        }
        else
        {
            state.btnMoveRight.ReleaseButton();
        }

        // GetButtonDown is true for a single render frame only, so the press is latched in
        // jumpTriggered until the next physics step has polled it.
        if (Input.GetButtonDown("Jump"))
            jumpTriggered = true;
        // While the latch is set, btnJump stays pressed; the first poll after the latch clears
        // releases it.
        if(jumpTriggered)
        {
            state.btnJump.PressButton(agent.stepTracker.frameCounter);
        }
        else
        {
            state.btnJump.ReleaseButton();
        }

        // LeftShift drives both btnStrafe and the run speed below.
        if (Input.GetKey(KeyCode.LeftShift))
        {
            state.btnStrafe.PressButton(agent.stepTracker.frameCounter);
        }
        else
        {
            state.btnStrafe.ReleaseButton();
        }

    }


    public void FlushUserInputBuffer_FixedUpdate(int frm)
    {
        frameStamp = frm;

        // Climb, crouch and strafe are sampled only here, once per physics step.
        state.climb =  alwaysInClimbing || Input.GetMouseButton(0);
        state.crouch = canCrouch && Input.GetKey(KeyCode.C);
        state.isStrafing = Input.GetKey(KeyCode.X);

        _ProcessKekpresses();
        // The latch is cleared after processing, so this step's state still reports the jump.
        jumpTriggered = false;

        // convert the raw axes into a world space movement vector

        float inputH = Input.GetAxisRaw("Horizontal");
        float inputV = Input.GetAxisRaw("Vertical");
        // Normalizing gives diagonal input length 1; zero input stays zero.
        state.superRawInput = new Vector2(inputH, inputV).normalized;

        // The H vector uses the ground plane (x, z) and the V vector uses the vertical plane (x,
        // y); both are rotated by the camera.
        Vector3 rawInputH = myCam.rotation * new Vector3(inputH, 0, inputV).normalized;
        Vector3 rawInputV = myCam.rotation * new Vector3(inputH, inputV, 0).normalized;

        state.lookPos = transform.position + myCam.forward * 100.0f;

        state.moveRawInputH = rawInputH;
        state.moveRawInputV = rawInputV;

        // Zero input skips OrthoNormalize and yields no movement.
        if (rawInputH != Vector3.zero)
        {
            var skewedInput = rawInputH;
            Vector3 up = transform.up;
            // OrthoNormalize makes the input perpendicular to the body's up and unit length, so
            // camera pitch does not tilt movement.
            Vector3.OrthoNormalize(ref up, ref skewedInput);
            state.move = skewedInput;
        }
        else
        {
            state.move = Vector3.zero;
        }


        bool run = Input.GetKey(KeyCode.LeftShift);

        // Example: with walkByDefault false, holding shift gives 0.5 and no shift gives 1.
        float speed = walkByDefault
            ? (run ? 1f : 0.5f)
            : (run ? 0.5f : 1f);

        state.move *= speed;
    }
}
