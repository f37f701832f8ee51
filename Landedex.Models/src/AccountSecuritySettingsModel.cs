/*
 * Account security switches: whether two-factor authentication is required, and one independent
 * enable flag per login provider or API version.
 */
namespace Landedex.Models
{
    public class AccountSecuritySettingsModel
    {
        public bool RequireTwoFactorAuth { get; set; }

        public bool EnableGitHubLogins { get; set; }
        public bool EnableBitbucketLogins { get; set; }
        public bool EnableVstsLogins { get; set; }
        public bool EnableGitLabLogins { get; set; }
        public bool EnableCredentialsLogins { get; set; }
        public bool EnableApiv1Logins { get; set; }
        public bool EnableApiv2Logins { get; set; }
    }
}
