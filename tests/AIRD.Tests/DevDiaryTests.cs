/*
 * Runs DevDiary's two context-menu items on a reward scene, invoked by reflection as the editor
 * would. The curriculum write goes to a fresh temp folder by pointing the data-path environment
 * variable at it. The finally block restores the variable and deletes the folder even when an
 * assertion fails. The note is added afterwards and reads the same curriculum stages the test
 * edited.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using MLAgents;
using UnityEngine;
using Xunit;

/// <summary>The dev diary's two menus, as the editor calls them, on the reward scene (edit mode: no step runs).</summary>
public class DevDiaryTests : SceneTest {
    /// <summary>
    /// Single throws unless exactly one method carries a ContextMenu with that item name, so a
    /// renamed or duplicated menu item fails here rather than running the wrong method.
    /// </summary>
    static void Menu(object target, string item) {
        target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Single(m => m.GetCustomAttribute<ContextMenu>()?.menuItem == item).Invoke(target, null);
    }

    [Fact]
    public void WritesOneCurriculumFilePerBrainWithARewarderAndAddsANoteOfStageZero() {
        // Two strategies give the two stages edited below; the file's thresholds list holds only
        // stage 0's 0.8, while levels and steps hold one entry per stage.
        var s = RewardScene.Build(new RewardScene.Options { Strategies = new[] { typeof(RewardStrategyWalk), typeof(RewardStrategyWalk) } });
        var stages = s.rewarder.config.ciriculumStages;
        stages[0].rewardToSwitch = 0.8f;
        stages[0].stepsToSwitch = 1000;
        stages[1].stepsToSwitch = 3000;
        stages[0].rewardConfigStartPoseClips.startClips = new[] { new RandomStartPoseChooser.StartClip { clip = s.clips[1].sampler, weight = 2f } };
        var other = ScriptableObject.CreateInstance<Brain>();
        other.name = "GetupBrain";
        // The second brain has no rewarder, so it is expected to log an error instead of writing a
        // file.
        s.academy.broadcastHub.broadcastingBrains.AddRange(new[] { s.brain, other });
        var go = new GameObject("DevDiary");
        // Kept inactive until ciriculumFolder is set, so the component's activation messages see
        // the folder name.
        go.SetActive(false);
        var diary = go.AddComponent<DevDiary>();
        diary.metaData.ciriculumFolder = "curricula";
        go.SetActive(true);

        // The data path becomes root/Proj/Assets, so dataPath + "/../../curricula" resolves to
        // root/curricula.
        string root = Path.Combine(Path.GetTempPath(), "aird-diary-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "Proj", "Assets"));
        Directory.CreateDirectory(Path.Combine(root, "curricula"));
        string saved = Environment.GetEnvironmentVariable(Application.DataPathVariable);
        Environment.SetEnvironmentVariable(Application.DataPathVariable, Path.Combine(root, "Proj", "Assets"));
        try {
            Menu(diary, "Write Ciriculum Settings File");
            // Only the walk brain has a rewarder: its file holds the curriculum of the two stages.
            Assert.Equal(new[] { "WalkBrain.json" }, Directory.GetFiles(Path.Combine(root, "curricula")).Select(Path.GetFileName));
            string path = Application.dataPath + "/../../curricula/WalkBrain.json";
            Assert.True(Logged("Wrote Json file " + path));
            using (var doc = JsonDocument.Parse(File.ReadAllText(path))) {
                var j = doc.RootElement;
                Assert.Equal("reward", j.GetProperty("measure").GetString());
                Assert.Equal(new[] { 0.8f }, j.GetProperty("thresholds").EnumerateArray().Select(e => e.GetSingle()));
                Assert.Equal(200, j.GetProperty("min_lesson_length").GetInt32());
                Assert.True(j.GetProperty("signal_smoothing").GetBoolean());
                var p = j.GetProperty("parameters");
                Assert.Equal(new[] { 0f, 1f }, p.GetProperty("ciriculum_level").EnumerateArray().Select(e => e.GetSingle()));
                Assert.Equal(new[] { 1000, 3000 }, p.GetProperty("steps").EnumerateArray().Select(e => e.GetInt32()));
            }
            Assert.Contains(log, l => l.type == LogType.Error && l.text == "Couldn't find rewarder using brain GetupBrain");
        } finally {
            Environment.SetEnvironmentVariable(Application.DataPathVariable, saved);
            Directory.Delete(root, true);
        }

        // The date is read before and after the call, so a clock tick between them still matches
        // one of the two strings.
        string before = DateTime.Now.ToString(DevDiary.DATE_FORMAT_STR);
        Menu(diary, "Add Fresh Note");
        string after = DateTime.Now.ToString(DevDiary.DATE_FORMAT_STR);
        var note = Assert.Single(diary.notes);
        Assert.Contains(note.date, new[] { before, after });
        // Same reference: the note keeps stage 0's constants object itself.
        Assert.Same(stages[0].poseRewardConstants.constants[0], note.rewardConst);
        Assert.Equal(0.35f, note.rewardConst.wgtPose);
        // The scene's reference clips at weight 1, then stage 0's start clip with the weight 2 set
        // above.
        Assert.Equal(new[] { "REF_CLIP: WalkFwd  Weight:1", "REF_CLIP: Idle  Weight:1", "START_CLIP: Idle  Weight:2" }, note.clips);
        AssertNoExceptions();
    }
}
