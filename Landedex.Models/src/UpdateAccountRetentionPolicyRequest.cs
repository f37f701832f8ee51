/*
 * Input for changing the retention policy, field for field the same as
 * AccountRetentionPolicyModel, with no validation attributes.
 */
namespace Landedex.Models
{
    public class UpdateAccountRetentionPolicyRequest
    {
        public int DeleteBuildsOlderThanDays { get; set; }
        public bool ExceptBuildsWithNugetPackages { get; set; }
        public bool ExceptDeployedBuilds { get; set; }
        public string ExceptBranchBuilds { get; set; }
        public string ExceptTagBuilds { get; set; }
        public string ExceptBuildsWithMessage { get; set; }
        /// <summary>
        /// Nullable, so it can be sent as null, while DeleteBuildsOlderThanDays is always a number,
        /// 0 if omitted.
        /// </summary>
        public int? DeleteNuGetPackagesOlderThanDays { get; set; }
        public string ExceptNuGetPackageIds { get; set; }
    }
}
