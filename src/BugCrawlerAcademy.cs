/*
 * Sets up ML-Agents training for the bug crawler: global physics solver defaults at startup, and
 * on each reset an optional lesson phase is read and every agent is told to reset.
 */
using MLAgents;
using UnityEngine;

public class BugCrawlerAcademy : Academy
{
    public override void InitializeAcademy()
    {
        Monitor.verticalOffset = 1f;
        Physics.defaultSolverIterations = 12;
        Physics.defaultSolverVelocityIterations = 12;
    }

    private int ciriculumLearningPhase = 0;

    public override void AcademyReset()
    {
        var lessonPhaseId = ciriculumLearningPhase;
        // The previous phase is kept when the reset parameters omit lesson_phase.
        if (resetParameters.ContainsKey("lesson_phase"))
        {
            ciriculumLearningPhase = (int)resetParameters["lesson_phase"];
        }

        var currAgents = GameObject.FindObjectsOfType<BugCrawlerAgent>();
        for (int j = 0; j < currAgents.Length; ++j)
        {
            currAgents[j].OnAcademyReset();
        }
    }

    private int maxStepsCiriculla1 = 400;
    private int maxStepsCiriculla2 = 800;

    public override void AcademyStep()
    {
    }
}
