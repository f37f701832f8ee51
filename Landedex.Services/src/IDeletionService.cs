/*
 * Deletes builds, build jobs and deployments, and each call takes a save flag.
 */
using Landedex.Entities;

namespace Landedex.Services;

public interface IDeletionService
{
    Task DeleteBuild(Build build, bool save);
    Task DeleteBuildJob(BuildJob job, bool save);
    Task DeleteDeployment(Deployment deployment, bool save);
}
