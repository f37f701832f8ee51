/*
 * Holds per-account limits as nullable integers, grouped into account objects, build
 * infrastructure, per-job build data, and feed and notification counts.
 */
namespace Landedex.Models
{
    public class AccountQuotasSystemSettings
    {
        /// <summary>
        /// Every limit is nullable, so an unset limit can be told apart from a limit of zero.
        /// </summary>
        public int? BuildJobsQueueLength { get; set; }
        public int? ProjectsCount { get; set; }
        public int? ProjectTagsCount { get; set; }
        public int? ProjectBuildsCount { get; set; }
        public int? EnvironmentsCount { get; set; }
        public int? EnvironmentTagsCount { get; set; }
        public int? EnvironmentDeploymentsCount { get; set; }
        public int? UsersCount { get; set; }
        public int? CollaboratorsCount { get; set; }
        public int? RolesCount { get; set; }
        public int? UserInvitationsCount { get; set; }
        public int? EmailChangeAttempts { get; set; }

        /// <summary>
        /// Limits on build infrastructure objects, kept apart from the account object counts above.
        /// </summary>
        public int? BuildCloudsCount { get; set; }
        public int? BuildCachesCount { get; set; }
        public int? ArtifactStoragesCount { get; set; }
        public int? BuildWorkerImagesCount { get; set; }

        /// <summary>
        /// Limits on data kept for each build and each build job.
        /// </summary>
        public int? BuildJobsCount { get; set; }
        public int? BuildMessagesCount { get; set; }
        public int? BuildJobMessagesCount { get; set; }
        public int? BuildJobCompilationMessagesCount { get; set; }
        public int? BuildJobTestsCount { get; set; }
        public int? BuildJobArtifactsCount { get; set; }
        public int? BuildJobArtifactSizeMb { get; set; }

        public int? NuGetAccountFeedPackagesCount { get; set; }

        public int? EmailNotificationRecipientsCount { get; set; }
    }
}
