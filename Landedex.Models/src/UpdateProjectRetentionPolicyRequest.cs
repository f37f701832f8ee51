/*
 * Retention policy input: an off switch, an age threshold in days, and exceptions by NuGet
 * packages, deployment, branch, tag or message.
 */
namespace Landedex.Models
{
    public class UpdateProjectRetentionPolicyRequest
    {
        public bool DisableRetentionPolicy { get; set; }
        /// <summary>
        /// Non-nullable, so an omitted value reads as 0.
        /// </summary>
        public int DeleteBuildsOlderThanDays { get; set; }
        public bool ExceptBuildsWithNugetPackages { get; set; }
        public bool ExceptDeployedBuilds { get; set; }
        public string ExceptBranchBuilds { get; set; }
        public string ExceptTagBuilds { get; set; }
        public string ExceptBuildsWithMessage { get; set; }
    }
}
