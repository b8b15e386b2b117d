namespace BRANEREL.GamePanel.Jobs;

/// <summary>Etat d'un travail de fond du panel.</summary>
public enum JobState
{
    /// <summary>
    /// This is the initial state. Start and FindRunning treat only this state as active.
    /// </summary>
    Running,
    Succeeded,
    Failed,
}
