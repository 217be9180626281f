// Stand-in for the Unity engine: Animation (legacy; holds clips as AnimationStates and samples them on request).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Nothing advances by itself: the caller sets each state's time, then Sample() writes the clips into the
    /// hierarchy under this GameObject, whether this component is enabled or not.
    /// </summary>
    public class Animation : Behaviour, IEnumerable
    {
        // The states, held apart so that a copy made by Instantiate gets its own (same clips and settings, time 0)
        // instead of sharing them: a copy finds a holder it does not own and makes its own.
        private sealed class StateList
        {
            public Animation owner;
            public List<AnimationState> list = new List<AnimationState>();
        }

        private StateList m_StateList;
        private AnimationClip m_Clip;

        private List<AnimationState> m_States {
            get {
                if (m_StateList == null || m_StateList.owner != this) {
                    StateList mine = new StateList { owner = this };
                    if (m_StateList != null) {
                        foreach (AnimationState s in m_StateList.list) mine.list.Add(s.CopyFresh());
                    }
                    m_StateList = mine;
                }
                return m_StateList.list;
            }
        }

        /// <summary>The default clip. Setting a clip that no state holds adds a state for it, named as the clip.</summary>
        public AnimationClip clip {
            get { return m_Clip; }
            set {
                m_Clip = value;
                if (value == null) return;
                foreach (AnimationState s in m_States) {
                    if (s.clip == value) return;
                }
                AddClip(value, value.name);
            }
        }

        /// <summary>Adds clip as a state called newName; a state already called newName is replaced.</summary>
        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) return;
            for (int i = 0; i < m_States.Count; i++) {
                if (m_States[i].name == newName) {
                    m_States[i] = new AnimationState(clip, newName);
                    return;
                }
            }
            m_States.Add(new AnimationState(clip, newName));
        }

        /// <summary>Removes every state that plays clip. The default clip is left as it is.</summary>
        public void RemoveClip(AnimationClip clip)
        {
            m_States.RemoveAll(s => s.clip == clip);
        }

        public int GetClipCount()
        {
            return m_States.Count;
        }

        /// <summary>Writes every state's clip, at the state's time (wrapped as the clip's wrapMode says), into the
        /// hierarchy under this GameObject. States are all enabled, as the default clip's is when it plays.</summary>
        public void Sample()
        {
            foreach (AnimationState s in m_States.ToArray()) {
                if (s.clip != null) { s.clip.Sample(gameObject, s.clip.WrapTime(s.time)); }
            }
        }

        public IEnumerator GetEnumerator()
        {
            return m_States.ToArray().GetEnumerator();
        }
    }
}
