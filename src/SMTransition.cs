/*
 * Base edge of the state machine, linking state a to state b. Subclasses override CheckTransition
 * to decide when to leave a state, and IsInvertable to let one edge also match the b-to-a
 * direction.
 */
using UnityEngine;

public class SMTransition {
    public SMState a;
    public SMState b;

    public SMTransition(SMState aa, SMState bb) {
        a = aa;
        b = bb;
    }

    /// <summary>
    /// Compares state names rather than references, so the reverse pair matches only when
    /// IsInvertable returns true.
    /// </summary>
    public bool Matches(string from, string to) {
        if (from.Equals(a.GetName()) && to.Equals(b.GetName())) {
            return true;
        } else if (IsInvertable() && from.Equals(b.GetName()) && to.Equals(a.GetName())) {
            return true;
        }
        return false;
    }

    public virtual void DoTransition(SMMachine engine, SMState fromState, string reason) {
        engine.DoTransition(this, fromState, reason);
    }

    public virtual void OnTransitionedToState(SMState toState, SMState fromState) {
    }


    public virtual bool CheckTransition(SMMachine engine, SMState fromState, out string reason) {
        reason = "Error this should be overridden";
        return false;
    }


    public virtual bool IsInvertable() {
        return false;
    }

    /// <summary>
    /// Any state other than a yields a, even one not on this edge.
    /// </summary>
    public SMState GetOtherState(SMState s) {
        if (s == a) {
            return b;
        }
        return a;
    }
}
