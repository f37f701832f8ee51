/*
 * Publishes project change events, each addressed by project id with its own event-args type.
 * Build events cover builds and their jobs being added, details, messages and job status changing,
 * and job test counters updating. Deployment events cover deployments and their jobs being added,
 * and status, message and job status changes. Deployments have no test-counter event.
 */
using Landedex.Models;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IProjectEvents
{
    Task BuildAdded(int projectId, BuildAddedEventArgs args);
    Task BuildJobsAdded(int projectId, BuildJobsAddedEventArgs args);
    Task BuildDetailsChanged(int projectId, BuildDetailsChangedEventArgs args);
    Task BuildMessageAdded(int projectId, BuildMessageAddedEventArgs args);
    Task BuildJobStatusChanged(int projectId, BuildJobStatusChangedEventArgs args);
    Task BuildJobTestCountersUpdated(int projectId, BuildJobTestCountersUpdatedArgs args);

    Task DeploymentAdded(int projectId, ProjectDeploymentAddedEventArgs args);
    Task DeploymentJobsAdded(int projectId, DeploymentJobsAddedEventArgs args);
    Task DeploymentStatusChanged(int projectId, DeploymentStatusChangedEventArgs args);
    Task DeploymentMessageAdded(int projectId, DeploymentMessageAddedEventArgs args);
    Task DeploymentJobStatusChanged(int projectId, DeploymentJobStatusChangedEventArgs args);
}
