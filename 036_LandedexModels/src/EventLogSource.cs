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
        Schedule
    }
}
