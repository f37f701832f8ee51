/*
 * Update input for an on-premise account, with the same settings as AddAccountOnPremiseRequest
 * plus AccountId and ResendInvitation.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class UpdateAccountOnPremiseRequest
    {
        /// <summary>
        /// A plain int, so an omitted id arrives as 0.
        /// </summary>
        public int AccountId { get; set; }
        [Required]
        public string Name { get; set; }
        public int PrivateProjectsLimit { get; set; }
        public int ConcurrentJobs { get; set; }
        public bool ScheduledBuildsAllowed { get; set; }
        public string BuildCloudName { get; set; }

        public int BuildTimeoutMinutes { get; set; }
        public int DeploymentTimeoutMinutes { get; set; }
        public bool AllowBuildCloudOverride { get; set; }
        public bool AllowCustomBuildEnvironment { get; set; }

        public int PrivateCloudConcurrentJobs { get; set; }

        /// <summary>
        /// Unlike in AddAccountOnPremiseRequest, InvitationEmail is not required here, so it may be
        /// null or empty on update.
        /// </summary>
        public string InvitationEmail { get; set; }

        public bool ResendInvitation { get; set; }
	}
}
