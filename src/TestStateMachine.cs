/*
 * Runs PreCollectObservations on its state machine each physics step when one is set, and copies
 * the machine's transition log into a public list.
 */
using System.Collections.Generic;
using UnityEngine;
public class TestStateMachine : MonoBehaviour {

    private SMMachine stateMachine;
    public List<string> recentTransitions;
    /// <summary>
    /// Reversing after the copy puts the latest log entry at index 0.
    /// </summary>
    private void OnDoTransition(SMTransition t) {
        recentTransitions.Clear();
        recentTransitions.AddRange(stateMachine.transitionLog.ToArray());
        recentTransitions.Reverse();
    }

    public void Start() {
    }

    public void FixedUpdate() {
        if (stateMachine != null) {
            stateMachine.PreCollectObservations();
        }
    }
}
