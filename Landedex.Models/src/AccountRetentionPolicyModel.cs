/*
 * Account build retention policy: an age limit in days plus exclusions by NuGet packages,
 * deployment, branch, tag and message.
 */
namespace Landedex.Models
{
    public class AccountRetentionPolicyModel
    {
        public int DeleteBuildsOlderThanDays { get; set; }
        public bool ExceptBuildsWithNugetPackages { get; set; }
        public bool ExceptDeployedBuilds { get; set; }
        public string ExceptBranchBuilds { get; set; }
        public string ExceptTagBuilds { get; set; }
        public string ExceptBuildsWithMessage { get; set; }
        /// <summary>
        /// Nullable, unlike DeleteBuildsOlderThanDays, so the NuGet package age limit can be null.
        /// </summary>
        public int? DeleteNuGetPackagesOlderThanDays { get; set; }
        public string ExceptNuGetPackageIds { get; set; }
    }
}
