/*
 * String constants naming the build notification choices: none, all or myCommits.
 */
namespace Landedex.Models
{
    public class BuildNotificationOption
    {
        public const string None = "none";
        public const string All = "all";
        public const string MyCommits = "myCommits";
    }
}
