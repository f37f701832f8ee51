/*
 * Raises deployment-added and deployment-status-changed events for an environment, keyed by its
 * integer id.
 */
using Landedex.Models;

namespace Landedex.Services;

public interface IDeploymentEnvironmentEvents
{
    Task DeploymentAdded(int environmentId, EnvironmentDeploymentAddedEventArgs args);
    Task DeploymentStatusChanged(int environmentId, DeploymentStatusChangedEventArgs args);
}
