/*
 * Summarises server-level settings: deployment mode, user and organization caps, and per-provider
 * flags.
 */
namespace Landedex.Models
{
    public class SystemSettingsModel
    {
        public bool OnPremise { get; set; }
        public int MaxUsersNumber { get; set; }
        public int MaxOrgsNumber { get; set; }

        /// <summary>
        /// One login-enabled flag per source-control provider; each defaults to false.
        /// </summary>
        public bool GitHubLoginEnabled { get; set; }
        public bool GitHubEnterpriseLoginEnabled { get; set; }
        public bool BitBucketLoginEnabled { get; set; }
        public bool StashLoginEnabled { get; set; }
        public bool VsoLoginEnabled { get; set; }
        public bool GitLabLoginEnabled { get; set; }

        /// <summary>
        /// Whether each provider's authorization is configured, held in separate properties from
        /// the login flags above.
        /// </summary>
        public bool GitHubAuthorizationConfigured { get; set; }
        public bool BitBucketAuthorizationConfigured { get; set; }
        public bool GitHubEnterpriseAuthorizationConfigured { get; set; }
        public bool StashAuthorizationConfigured { get; set; }
        public bool VsoAuthorizationConfigured { get; set; }
        public bool GitLabAuthorizationConfigured { get; set; }
    }
}
