/*
 * Exposes read-only notification settings for successful and failed builds and deployments, each
 * group paired with a status-changed-only flag.
 */
namespace Landedex.Entities
{
    public interface IHaveNotificationSettings
    {
        string SuccessfulBuildNotification { get; }
        string FailedBuildNotification { get; }
        bool NotifyWhenBuildStatusChangedOnly { get; }

        string SuccessfulDeploymentNotification { get; }
        string FailedDeploymentNotification { get; }
        bool NotifyWhenDeploymentStatusChangedOnly { get; }
    }
}
