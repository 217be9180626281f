/*
 * Keeps a run's notes and metadata on a component and writes curriculum JSON from the scene's
 * rewarders. ReplaceCiriculumSettingsFile matches each brain in the Academy's broadcast hub to a
 * rewarder whose agent uses it and writes that rewarder's generated curriculum settings to a file
 * named after the brain; AddFreshNote appends a timestamped note holding the first curriculum
 * stage's reward constants and clip list.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;

public class DevDiary : MonoBehaviour
{
    /// <summary>
    /// Full month name, day, 12-hour hour and minute without zero padding, then the AM/PM
    /// designator; minute 7 shows as 7, not 07.
    /// </summary>
    public const string DATE_FORMAT_STR = "MMMMM d, h:m tt";
    public string runId;
    public string commandLine;
    [Header("MetaData")]
    public MetaData metaData;

    [Header("Notes")]
    public List<NoteClip> notes;

    [ContextMenu("Write Ciriculum Settings File")]
    public void ReplaceCiriculumSettingsFile()
    {
        MLAgents.Academy aca = FindObjectOfType<MLAgents.Academy>();
        for (int i = 0; i < aca.broadcastHub.broadcastingBrains.Count; i++)
        {
            MLAgents.Brain br = aca.broadcastHub.broadcastingBrains[i];
            // The path goes two folders above Application.dataPath, into metaData.ciriculumFolder,
            // one <brain>.json per brain; WriteAllText overwrites any existing file.
            string filePath = Application.dataPath + "/../../" + metaData.ciriculumFolder + "/" + br.name + ".json";
            RewarderSimpleComponent[] rewardArray = FindObjectsOfType<RewarderSimpleComponent>();
            RewarderSimpleComponent rewardSimpObj = null;
            // Takes the first rewarder whose agent uses this brain; brains with no match are
            // logged and skipped, so the other brains still get files.
            for(int qq = 0; qq < rewardArray.Length; qq++)
            {
                if (rewardArray[qq].agent.brain == br)
                {
                    rewardSimpObj = rewardArray[qq];
                    break;
                }
            }

            if (rewardSimpObj == null)
            {
                Debug.LogError("Couldn't find rewarder using brain " + br.name);
                continue;
            }
            string json = JsonUtility.ToJson(rewardSimpObj.config.GenerateCiriculumSettings(), true);
            File.WriteAllText(filePath, json);
            Debug.Log("Wrote Json file " + filePath);
        }

    }

    [ContextMenu("Add Fresh Note")]
    public void AddFreshNote()
    {
        NoteClip freshNote = new NoteClip();
        freshNote.date = System.DateTime.Now.ToString(DATE_FORMAT_STR);

        
        RewarderSimpleComponent rewardObj = FindObjectOfType<RewarderSimpleComponent>();
        // Without a rewarder the note is still added with only its date. With one, only stage 0 is
        // read, and reference clips are listed before start clips, each as a prefix, the clip name
        // and its weight.
        if (rewardObj != null)
        {
            {
                freshNote.rewardConst = rewardObj.config.ciriculumStages[0].poseRewardConstants.GetConstSet();
                
                List<string> allClips = new List<string>();
                RewarderSimpleComponent.SrcReferenceClip[] srcRefClipsList = rewardObj.config.ciriculumStages[0].rewardConfigSourceRefClips.sourcReferenceClips;
                for (int i = 0; i < srcRefClipsList.Length; i++)
                {
                    allClips.Add("REF_CLIP: " + srcRefClipsList[i].clip.name + "  Weight:" + srcRefClipsList[i].weight);
                }

                RandomStartPoseChooser.StartClip[] startClips = rewardObj.config.ciriculumStages[0].rewardConfigStartPoseClips.startClips;
                
                for (int i = 0; i < startClips.Length; i++)
                {
                    allClips.Add("START_CLIP: " + startClips[i].clip.name + "  Weight:" + startClips[i].weight);
                }

                freshNote.clips = allClips.ToArray();

            }
        }
        notes.Add(freshNote);

    }

    [System.Serializable]
    public class MetaData
    {
        public string computer;

        public string ciriculumFolder;
        [TextArea(8, 50)]
        public string goals;
        [TextArea(8, 50)]
        public string results;

        public string observtionDescriptions;
        public string actionDescriptions;

        public int numInputs;
        public int numOutputs;
    }

    [System.Serializable]
    public class NoteClip
    {
        public string date;
        [TextArea(8, 50)]
        public string text;

        public string restartStep;
        public string reward;
        public PoseRewardsExpConstants.ConstantsSet rewardConst;

        public string[] clips;
    }
}
