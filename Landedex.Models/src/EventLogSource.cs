namespace Landedex.Models
{
    /// <summary>
    /// Declaration order sets the ints, so append new sources at the end.
    /// </summary>
    public enum EventLogSource
    {
        System,
        Account,
        User,
        Project,
        Build,
        BuildJob,
        BuildCloud,
        DeploymentEnvironment,
        Deployment,
        DeploymentJob,
        Schedule,
        // The build job scheduler, which places jobs on clouds; its source id is the job id.
        Scheduler,
        // The jobs a schedule runs write to the schedule's own log.
        ScheduleJob = Schedule,
        BackgroundJobs = Schedule
    }
}
