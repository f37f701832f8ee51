/*
 * Holds the clean-up rules for old builds and NuGet packages of a single account, keyed by that
 * account's id.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class AccountRetentionPolicy
    {
        /// <summary>
        /// AccountId is both the primary key and the link to Account, so each account has at most
        /// one policy, and the Required navigation keeps a policy from being saved without its
        /// account.
        /// </summary>
        [Key]
        public int AccountId { get; set; }

        [Required]
        public virtual Account Account { get; set; }

        public int DeleteBuildsOlderThanDays { get; set; }
        public bool ExceptBuildsWithNugetPackages { get; set; }
        public bool ExceptDeployedBuilds { get; set; }
        /// <summary>
        /// The exception lists are plain strings, and this class does not constrain their format.
        /// </summary>
        public string ExceptBranchBuilds { get; set; }
        public string ExceptTagBuilds { get; set; }
        public string ExceptBuildsWithMessage { get; set; }

        /// <summary>
        /// Unlike the build age above, this is nullable, so package deletion can be left unset
        /// while build deletion always has a day count.
        /// </summary>
        public int? DeleteNuGetPackagesOlderThanDays { get; set; }
        public string ExceptNuGetPackageIds { get; set; }

        public System.DateTimeOffset Created { get; set; }
        public System.DateTimeOffset? Updated { get; set; }
    }
}
