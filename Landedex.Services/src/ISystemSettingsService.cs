/*
 * Declares read and write access to system-wide settings grouped by area: general, each source
 * control provider, email, build environment, registration, quotas, newsletter, NuGet and the
 * server licensing client. Most groups pair a Get with an Update that takes the same settings
 * type. GitHub, BitBucket, VSO and GitLab add Require variants. Email is the exception: it is read
 * per provider but updated through one EmailSystemSettingsModel.
 */
using Landedex.Models;

namespace Landedex.Services
{
    public interface ISystemSettingsService
    {
        /// <summary>
        /// Returns one model covering all settings, alongside the per-group getters below.
        /// </summary>
        SystemSettingsModel GetSystemSettingsModel();

        GeneralSystemSettings GetGeneralSettings();
        void UpdateGeneralSettings(GeneralSystemSettings settings);

        GitHubSystemSettings GetGitHubSettings();
        GitHubSystemSettings RequireGitHubSettings();
        /// <summary>
        /// GitHub alone has a second Require variant, this one for login.
        /// </summary>
        GitHubSystemSettings RequireGitHubLoginSettings();
        void UpdateGitHubSettings(GitHubSystemSettings settings);

        /// <summary>
        /// GitHub Enterprise, Stash and Kiln have only Get and Update, with no Require variant.
        /// </summary>
        GitHubEnterpriseSystemSettings GetGitHubEnterpriseSettings();
        void UpdateGitHubEnterpriseSettings(GitHubEnterpriseSystemSettings settings);

        BitBucketSystemSettings GetBitBucketSettings();
        BitBucketSystemSettings RequireBitBucketSettings();
        void UpdateBitBucketSettings(BitBucketSystemSettings settings);

        StashSystemSettings GetStashSettings();
        void UpdateStashSettings(StashSystemSettings settings);

        VsoSystemSettings GetVsoSettings();
        VsoSystemSettings RequireVsoSettings();
        void UpdateVsoSettings(VsoSystemSettings settings);

        GitLabSystemSettings GetGitLabSettings();
        GitLabSystemSettings RequireGitLabSettings();
        void UpdateGitLabSettings(GitLabSystemSettings settings);

        KilnSystemSettings GetKilnSettings();
        void UpdateKilnSettings(KilnSystemSettings settings);

        /// <summary>
        /// This model is both returned here and taken by UpdateEmailSettings. The per-provider
        /// getters below have no matching updates of their own.
        /// </summary>
        EmailSystemSettingsModel GetEmailSettingsModel();
        EmailSystemSettings GetEmailSettings();
        GmailEmailSystemSettings GetGmailEmailSettings();
        MailgunEmailSystemSettings GetMailgunEmailSettings();
        SmtpEmailSystemSettings GetSmtpEmailSettings();
        SendGridEmailSystemSettings GetSendGridEmailSettings();
        void UpdateEmailSettings(EmailSystemSettingsModel model);

        BuildEnvironmentSystemSettings GetBuildEnvironmentSettings();
        void UpdateBuildEnvironmentSettings(BuildEnvironmentSystemSettings settings);

        RegistrationSystemSettings GetRegistrationSettings();
        void UpdateRegistrationSettings(RegistrationSystemSettings settings);

        BuildQuotasSystemSettings GetBuildQuotasSettings();
        void UpdateBuildQuotasSettings(BuildQuotasSystemSettings settings);

        AccountQuotasSystemSettings GetAccountQuotasSettings();
        void UpdateAccountQuotasSettings(AccountQuotasSystemSettings settings);

        NewsletterSystemSettings GetNewsletterSettings();
        void UpdateNewsletterSettings(NewsletterSystemSettings settings);

        NuGetSystemSettings GetNuGetSettings();
        void UpdateNuGetSettings(NuGetSystemSettings settings);

        ServerLicensingClientSystemSettings GetServerLicensingClientSettings();
        void UpdateServerLicensingClientSettings(ServerLicensingClientSystemSettings settings);
    }
}
