/*
 * String constants for deployment notification choices; unlike BuildNotificationOption there is no
 * myCommits value.
 */
namespace Landedex.Models
{
    public class DeploymentNotificationOption
    {
        public const string None = "none";
        public const string All = "all";
    }
}
