/*
 * Contract for the deployment lifecycle: adding a deployment for an environment and a build job,
 * then creating, starting, running, cancelling and completing its jobs, and finally sending
 * notifications. Deployment lists come in StoredProc and plain variants, paged by a start
 * deployment id and a record count.
 */
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services;

public interface IDeploymentService
{
    DeploymentModel ToModel(Deployment entity);

    IList<ProjectDeploymentModel> GetProjectDeploymentsStoredProc(Project project, int? startDeploymentId, int recordsNumber);
    IList<EnvironmentDeploymentModel> GetEnvironmentDeploymentsStoredProc(DeploymentEnvironment environment, int? startDeploymentId, int recordsNumber);

    IList<ProjectDeploymentModel> GetProjectDeployments(Project project, int? startDeploymentId, int recordsNumber);
    IList<EnvironmentDeploymentModel> GetEnvironmentDeployments(DeploymentEnvironment environment, int? startDeploymentId, int recordsNumber);

    Deployment GetDeployment(int deploymentId);
    string GetDeploymentUrl(Deployment deployment);
    Task<Deployment> AddDeployment(DeploymentEnvironment environment, BuildJob buildJob, DeploymentSettingsModel settings = null);
    /// <summary>
    /// Returns a string, and the job-level methods below take their job ids as strings.
    /// </summary>
    Task<string> CreateDeploymentJob(string parentJobId, string jobName);
    /// <summary>
    /// CancelDeployment takes the entity, while CancelDeploymentInternal and CancellingDeployment
    /// take only the integer id.
    /// </summary>
    Task CancelDeployment(Deployment deployment);
    Task CancelDeploymentInternal(int deploymentId);
    Task StartDeploymentJob(string jobId);
    Task RunDeploymentJob(string jobId);
    Task CancelDeploymentJob(string jobId, string reason);
    Task CancellingDeployment(int deploymentId);
    Task CompleteDeployment(Deployment deployment);
    bool DeploymentCompleted(int deploymentId);
    /// <summary>
    /// ex defaults to null, so a completion without an exception passes only the id and the status.
    /// </summary>
    Task CompleteDeploymentJob(string deploymentJobId, string status, Exception ex = null);
    Task SendDeploymentNotifications(int deploymentId);

    void Update(Deployment deployment);
    void Update(DeploymentJob deploymentJob);
}
