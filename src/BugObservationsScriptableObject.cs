/*
 * Asset listing the named observations a brain feeds to its network. Code elsewhere looks up an
 * observation by name and writes its value each frame. `AssignObsToAgent` then pushes every entry
 * with `useMe` set, in array order, which fixes the layout of the observation vector.
 * `InitializeObservationNamesCheck` must run before `AssignObsToAgent`, because it creates the
 * name sets that `AssignObsToAgent` adds to and that `VerifyAllConfigObsWereUsed` compares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;


[CreateAssetMenu(fileName = "BugObservations", menuName = "MLAgents/BugObservations", order = 2)]
public class BugObservationsScriptableObject : ScriptableObject
{
    public enum DataType
    {
        FloatVal,
        Vector3Val,
        QuaternionVal,
        /// <summary>
        /// Observations of this type add nothing to the vector observation in `SetOnAgent`.
        /// </summary>
        VisualGroundHeightField,
    }


    /// <summary>
    /// Records a running last, min and max for each scalar pushed. Slots are matched by position
    /// rather than by name, so `ResetCursor` must be called before each frame's sequence of
    /// `SetVal` calls.
    /// </summary>
    public class ObservationLogger
    {

        public class MinMaxVal 
        { 
            public string name;
            public float last = float.NaN;
            /// <summary>
            /// Starting min at `MaxValue` and max at `MinValue` makes the first `Assign` set both
            /// to that value.
            /// </summary>
            public float min = float.MaxValue;
            public float max = float.MinValue;

            public MinMaxVal(string n)
            {
                name = n;
            }

            public void Assign(float v)
            {
                min = Mathf.Min(min, v);
                max = Mathf.Max(max, v);
                last = v;
            }
        }

        public List<MinMaxVal> obs = new List<MinMaxVal>();
        int pos = 0;
        int numResets = 0;

        public void ResetCursor()
        {
            numResets++;
            pos = 0;
        }

        public void SetVal(string name, float val)
        {
            // A new slot is created the first time a position is reached. Its name is stored only
            // then, so a name passed later at the same position is ignored.
            if (obs.Count < pos + 1)
            {
                obs.Add(new MinMaxVal(name));
            }

            obs[pos].Assign(val);
            pos++;
        }

        public void DumpLog()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < obs.Count; i++)
            {
                sb.AppendLine(string.Format(
                      "{4}\t{0}(val,min,max)\t{1}\t{2}\t{3}"
                    , obs[i].name, obs[i].last, obs[i].min, obs[i].max, i));

                // Flushes after index 0 and then after every multiple of 50, so the first log
                // holds one line and later logs hold up to 50.
                if (i%50 == 0)
                {
                    Debug.Log(sb.ToString());
                    sb.Clear();
                }
            }
            Debug.Log(sb.ToString());
        }

        internal string DumpLogNamesOnly()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < obs.Count; i++)
            {
                sb.AppendLine(string.Format(
                    "{0}\t{1}"
                    , i, obs[i].name));
            }
            return sb.ToString();
        }
    }




    [System.Serializable]
    public class Observation
    {

        public DataType dataType;
        public string name;
        public bool useMe = true;
        /// <summary>
        /// Written by every setter, but no getter shown reads it. The getters return the last value
        /// set whatever `frm` they are given.
        /// </summary>
        int frameSet;

        float _floatVal;
        Vector3 _vector3Val;
        Quaternion _quatVal;
        bool _visGroundHeightmapValue;

        public virtual float GetFloatValue(int frm)
        {
            return _floatVal;
        }

        public virtual void SetFloatValue(float value, int frm)
        {
            frameSet = frm;
            _floatVal = value;
        }

        public virtual Vector3 GetVector3Value(int frm)
        {
            return _vector3Val;
        }

        public virtual void SetVector3Value(Vector3 value, int frm)
        {
            frameSet = frm;
            _vector3Val = value;
        }

        public virtual Quaternion GetQuatValue(int frm)
        {
            return _quatVal;
        }
        public virtual void SetQuatValue(Quaternion value, int frm)
        {
            frameSet = frm;
            _quatVal = value;
        }

        public virtual bool VisualGroundHeightmapValue
        {
            get { return _visGroundHeightmapValue; }
            set { _visGroundHeightmapValue = value; }
        }

        public void SetOnAgent(MLAgents.IAgentObserver agent, int frm, ObservationLogger logger, string namePrefix)
        {

            // The prefix and name are used only for logger labels; each component gets a suffix
            // such as ".x".
            string fullName = namePrefix + name;
            if (dataType == DataType.VisualGroundHeightField)
            {
                return;
            }
            else if (dataType == DataType.FloatVal)
            {
                agent.AddVectorObs(_floatVal);
                if (logger != null)
                {
                    logger.SetVal(fullName, _floatVal);
                }
            }
            else if (dataType == DataType.Vector3Val)
            {
                agent.AddVectorObs(_vector3Val);
                if (logger != null)
                {
                    logger.SetVal(fullName + ".x", _vector3Val.x);
                    logger.SetVal(fullName + ".y", _vector3Val.y);
                    logger.SetVal(fullName + ".z", _vector3Val.z);
                }
            }
            else if (dataType == DataType.QuaternionVal)
            {
                // A quaternion adds four values, logged in x, y, z, w order, matching its four
                // logger slots.
                agent.AddVectorObs(_quatVal);
                if (logger != null)
                {
                    logger.SetVal(fullName + ".x", _quatVal.x);
                    logger.SetVal(fullName + ".y", _quatVal.y);
                    logger.SetVal(fullName + ".z", _quatVal.z);
                    logger.SetVal(fullName + ".w", _quatVal.w);
                }
            }
        }
    }

    public Observation[] obs;

    /// <summary>
    /// `GetObs` returns this for unknown names, so callers can still write into it without a null
    /// check. Its values reach no agent because it is not in `obs`.
    /// </summary>
    public class JunkObservation : Observation
    {
        public JunkObservation() : base()
        {

        }
        public JunkObservation(bool use)
        {
            useMe = false;
        }
    }
    JunkObservation junk = new JunkObservation();
    JunkObservation notUsingObs = new JunkObservation(false);


    Dictionary<string, Observation> name2ObsMap;
    [NonSerialized]
    public HashSet<string> configAllUsedObservationNames;

    [NonSerialized]
    public HashSet<string> obsUsedObservationNames;

    /// <summary>
    /// Captures the names with `useMe` set at the time of this call. Toggling `useMe` later does
    /// not update this set.
    /// </summary>
    public void InitializeObservationNamesCheck()
    {
        obsUsedObservationNames = new HashSet<string>();
        configAllUsedObservationNames = new HashSet<string>();
        for (int i = 0; i < obs.Length; i++)
        {
            if (obs[i].useMe)
            {
                configAllUsedObservationNames.Add(obs[i].name);
            }
        }
    }

    public bool ExistsAndUses(string obsName)
    {
        // Rebuilds the lookup when it is missing, when the array length has changed, or when the
        // key is absent. A lookup for a name that is not present therefore rebuilds the map on
        // every call. Names must be unique, because `Dictionary.Add` throws on a duplicate key.
        if (name2ObsMap == null || name2ObsMap.Count != obs.Length || !name2ObsMap.ContainsKey(obsName))
        {
            name2ObsMap = new Dictionary<string, Observation>();
            for (int i = 0; i < obs.Length; i++)
            {
                name2ObsMap.Add(obs[i].name, obs[i]);//needs to dispose nicely be reinitialized since array could change during editor..... meh for now delete and recreate named--v
            }
        }


        if (name2ObsMap.ContainsKey(obsName))
        {
            if (name2ObsMap[obsName].useMe)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Returns the named entry whether or not its `useMe` flag is set. For an unknown name it logs
    /// an error and returns the shared junk observation.
    /// </summary>
    public Observation GetObs(string obsName)
    {
        if (name2ObsMap == null || name2ObsMap.Count != obs.Length || !name2ObsMap.ContainsKey(obsName))
        {
            name2ObsMap = new Dictionary<string, Observation>();
            for (int i = 0; i < obs.Length; i++)
            {
                name2ObsMap.Add(obs[i].name, obs[i]);//needs to dispose nicely be reinitialized since array could change during editor..... meh for now delete and recreate named--v
            }
        }


        if (name2ObsMap.ContainsKey(obsName))
        {
            return name2ObsMap[obsName];
        }
        Debug.LogError("Observations Asset didn't contain key: "+obsName);
        return junk;
    }

    /// <summary>
    /// Like `ExistsAndUses`, but it ignores `useMe`.
    /// </summary>
    public bool ObsExists_DEPR(string obsName)
    {
        if (name2ObsMap == null || name2ObsMap.Count != obs.Length || !name2ObsMap.ContainsKey(obsName))
        {
            name2ObsMap = new Dictionary<string, Observation>();
            for (int i = 0; i < obs.Length; i++)
            {
                name2ObsMap.Add(obs[i].name, obs[i]);//needs to dispose nicely be reinitialized since array could change during editor..... meh for now delete and recreate named--v
            }
        }


        if (name2ObsMap.ContainsKey(obsName))
        {
            return true;
        }
        return false;
    }

    public void AssignObsToAgent(MLAgents.IAgentObserver agent, int frm, ObservationLogger logger)
    {
        for (int i = 0; i < obs.Length; i++)
        {
            if (obs[i].useMe)
            {
                obs[i].SetOnAgent(agent,frm, logger, "");
                // Records which names were actually pushed, for the later comparison in
                // `VerifyAllConfigObsWereUsed`.
                obsUsedObservationNames.Add(obs[i].name);
            }
        }
    }

    /// <summary>
    /// Logs only the names that were configured but never pushed. Names pushed but not in the
    /// configured set make the sets unequal, but they are not printed.
    /// </summary>
    public void VerifyAllConfigObsWereUsed()
    {
        if(!configAllUsedObservationNames.SetEquals(obsUsedObservationNames))
        {
            var set2 = new HashSet<string>(configAllUsedObservationNames);
            set2.ExceptWith(obsUsedObservationNames);
            foreach(var hs in set2)
            {
                Debug.Log("   "+hs);
            }
        }
    }


}
