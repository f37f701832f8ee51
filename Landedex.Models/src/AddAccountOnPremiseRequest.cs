/*
 * Input for creating an on-premise account. Name and InvitationEmail carry the Required attribute,
 * so validation rejects null, empty or whitespace values for them. The numeric and boolean
 * settings default to 0 or false when they are omitted.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class AddAccountOnPremiseRequest
    {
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

        [Required]
		public string InvitationEmail { get; set; }
    }
}
