using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The humanoid at inference (BugCrawlerAgentInferenceOnly): the state machine switching its five brains.</summary>
public class StateMachineTests : SceneTest {
    static void AssertInState(HumanoidScene s, string state) {
        var agent = (BugCrawlerAgentInferenceOnly)s.agent;
        int i = System.Array.IndexOf(HumanoidScene.States, state);
        Assert.Equal(state, agent.stateMachine.currentState.GetName());
        Assert.Same(agent.allBrains[i], agent.currentBrainData);
        Assert.Same(s.brains[i], agent.brain);
    }

    /// <summary>The head (a torso part) lowered onto the ground.</summary>
    static void Fall(HumanoidScene s) {
        s.head.transform.position = HumanoidScene.Place + new Vector3(0f, 0.3f, 0f);
    }

    [Fact]
    public void MachineIdlesWalksOnWAndTumblesGivingEachStateItsBrain() {
        var s = HumanoidScene.Build(fiveBrains: true);
        var agent = (BugCrawlerAgentInferenceOnly)s.agent;
        PlayerLoop.Run(2);
        AssertInState(s, "walk");
        Assert.Equal(5, agent.stateMachine.states.Count);
        Assert.Equal(11, agent.stateMachine.transitions.Count);

        // Frame 2, the first with transitions: nothing pressed, standing still, the COM between the feet.
        PlayerLoop.Step();
        const string toIdle = "Frm 2 Transitioning from walk to idle because isCOMOverFeet:True goalSlow:True (0.000) grndVeloSlow:True";
        Assert.True(Logged("State trainition Giving Brain IdleBrain (MLAgents.Brain)  " + toIdle));
        AssertInState(s, "idle");
        Assert.False(agent.allBrains[0].IsBaseFrameValid());

        // W adds maxForward * 4/s * 0.02 s = 0.16 to the goal speed each step; past 0.2 idle gives way to walk,
        // whose controller starts again from the measured COM speed (0) and goes on rising.
        Input.SetKey(KeyCode.W, true);
        PlayerLoop.Step();
        AssertInState(s, "idle");
        Assert.Equal(0.16f, agent.currentBrainData.goals.GetgoalDesiredSpeedGrndRel(), 4);
        PlayerLoop.Step();
        const string toWalk = "Frm 4 Transitioning from idle to walk because isCOMOverFeet:True goalSlow:False (0.320) grndVeloSlow:True";
        Assert.True(Logged("State trainition Giving Brain WalkBrain (MLAgents.Brain)  " + toWalk));
        AssertInState(s, "walk");
        Assert.Equal(0.16f, agent.currentBrainData.goals.GetgoalDesiredSpeedGrndRel(), 4);
        PlayerLoop.Step();
        Assert.Equal(0.32f, agent.currentBrainData.goals.GetgoalDesiredSpeedGrndRel(), 4);
        Assert.Equal(0.32f / 3f, s.arrow.velDir.localScale.z, 4);   // the arrow: goal speed over ObsMaxSpeed

        // A torso part on the ground: tumbling, and the head's Look plan leaves the upright brain.
        Fall(s);
        PlayerLoop.Step();
        const string toTumbling = "Frm 6 Transitioning from walk to tumbling because A body part was touching the ground: Head";
        Assert.True(Logged("State trainition Giving Brain TumblingBrain (MLAgents.Brain)  " + toTumbling));
        Assert.True(Logged("6 DEACTIVATE GPlanLook Brain state was not upright walk, run, idle."));
        AssertInState(s, "tumbling");
        Assert.Equal(Color.red, s.arrow.velDir.GetComponent<MeshRenderer>().material.GetColor("_Color"));
        Near(HumanoidScene.Place, s.arrow.transform.position);
        Assert.Equal(new[] { "Frm 1 Initialized StateMachine start state walk", toIdle, toWalk, toTumbling }, agent.stateTransitionLog);
        AssertNoExceptions();
    }

    [Fact]
    public void GetupKeyActsOnlyInTheGetupState() {
        var s = HumanoidScene.Build(fiveBrains: true);
        var agent = (BugCrawlerAgentInferenceOnly)s.agent;
        var getupKey = agent.data.userInput.state.btnForceEmergencyGetup;
        PlayerLoop.Run(12);   // idle, past the 10-frame delay before a button can be pressed
        Input.SetKey(KeyCode.G, true);
        PlayerLoop.Step();
        Input.SetKey(KeyCode.G, false);
        Assert.Equal((false, -1), (getupKey.pressed, getupKey.framePressed));

        // Fallen and still for more than 0.3 s, tumbling hands over to getup; there G forces the emergency getup
        // plan, which takes the press and hooks the hips to the skyhook.
        Fall(s);
        for (int i = 0; i < 20 && agent.stateMachine.currentState.GetName() != "getup"; i++) {
            PlayerLoop.Step();
        }
        Assert.True(Logged("Transitioning from tumbling to getup because  Tumbling stalled, switch to getup. "));
        AssertInState(s, "getup");
        Input.SetKey(KeyCode.G, true);
        PlayerLoop.Step();
        int frm = agent.stepTracker.frameCounter;
        Assert.True(Logged(frm + " ACTIVATE GPlanEmergencyGetup force emergencyGetup was pressed and brainState is getup. "));
        Assert.Equal((false, frm), (getupKey.pressed, getupKey.framePressed));
        Assert.Same(s.hips.GetComponent<Rigidbody>(), s.skyhook.joint.connectedBody);
        AssertNoExceptions();
    }
}
