/*
 * Per-account notification settings of a user, with an override flag, text values for build and
 * deployment outcomes, and flags for notifying on status changes only.
 */
namespace Landedex.Models
{
    public class UserAccountNotificationSettingsModel
    {
        public int AccountId { get; set; }
        public string Name { get; set; }
        public bool OverrideSettings { get; set; }
        public string SuccessfulBuildNotification { get; set; }
        public string FailedBuildNotification { get; set; }
        public bool NotifyWhenBuildStatusChangedOnly { get; set; }
        public string SuccessfulDeploymentNotification { get; set; }
        public string FailedDeploymentNotification { get; set; }
        public bool NotifyWhenDeploymentStatusChangedOnly { get; set; }
    }
}
