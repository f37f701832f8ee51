/*
 * Stores each settings class as rows of the SystemSettings table and rebuilds it from them by
 * reflection. Get makes a new instance, fills every public read/write property from the row with
 * the same name, decrypting and JSON-parsing as needed, and caches the filled object as JSON text.
 * Update writes each property back, adds rows that do not exist yet, commits, and then drops that
 * class's cache entry so the next Get reads the database again. The many typed Get, Update and
 * Require methods only pick the class for these generic helpers. GetSystemSettingsModel joins the
 * on-premise plan with the provider groups to report which sign-ins and integrations are set up.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Newtonsoft.Json;

namespace Landedex.Services
{
    /// <summary>
    /// Each settings class is one group of SystemSettings rows: Type is the class name and Name
    /// the property name. Values marked [EncryptedSetting] are stored encrypted. Groups read are
    /// kept in memory until they are updated; every read hands out a copy.
    /// </summary>
    public class SystemSettingsService : ISystemSettingsService
    {
        /// <summary>
        /// Repositories, the encryption service and the unit of work are not held as fields; each
        /// call resolves them from a child scope of this one and disposes them, while the cache
        /// lives as long as this service instance.
        /// </summary>
        private ILifetimeScope parentScope;
        /// <summary>
        /// Maps a settings class to the JSON of its filled instance. An entry is removed only by an
        /// Update of that same class.
        /// </summary>
        private ConcurrentDictionary<Type, string> cache = new ConcurrentDictionary<Type, string>();

        public SystemSettingsService(ILifetimeScope parentScope)
        {
            this.parentScope = parentScope;
        }

        public SystemSettingsModel GetSystemSettingsModel()
        {
            // Builds the summary from the plan table and six provider groups. Each group read
            // after the first comes from the cache.
            var model = new SystemSettingsModel();
            using (var scope = parentScope.BeginLifetimeScope())
            {
                // The plan row with the on-premise id decides the mode. Without it, OnPremise is
                // false and both limits are 0.
                var plan = scope.Resolve<IPlanRepository>().Get(p => p.PlanId == Plans.OnPremise);
                model.OnPremise = plan != null;
                model.MaxUsersNumber = plan != null ? plan.UsersNumber : 0;
                model.MaxOrgsNumber = plan != null ? plan.OrgsNumber : 0;
            }

            var gitHub = GetGitHubSettings();
            var gitHubEnterprise = GetGitHubEnterpriseSettings();
            var bitBucket = GetBitBucketSettings();
            var stash = GetStashSettings();
            var vso = GetVsoSettings();
            var gitLab = GetGitLabSettings();
            // Login flags test the LoginClientId or AppId fields, while the authorization flags
            // below test ClientId, ConsumerKey or AppId. A provider can therefore allow sign-in
            // without repository access, or the other way round.
            model.GitHubLoginEnabled = !string.IsNullOrEmpty(gitHub.LoginClientId);
            // The enterprise provider also needs its Url, because it has no fixed host.
            model.GitHubEnterpriseLoginEnabled = !string.IsNullOrEmpty(gitHubEnterprise.Url) && !string.IsNullOrEmpty(gitHubEnterprise.LoginClientId);
            model.BitBucketLoginEnabled = !string.IsNullOrEmpty(bitBucket.LoginClientId);
            // Stash sign-in needs only the Url. Its authorization below also needs ConsumerKey.
            model.StashLoginEnabled = !string.IsNullOrEmpty(stash.Url);
            model.VsoLoginEnabled = !string.IsNullOrEmpty(vso.AppId);
            model.GitLabLoginEnabled = !string.IsNullOrEmpty(gitLab.AppId);
            model.GitHubAuthorizationConfigured = !string.IsNullOrEmpty(gitHub.ClientId);
            model.GitHubEnterpriseAuthorizationConfigured = !string.IsNullOrEmpty(gitHubEnterprise.Url) && !string.IsNullOrEmpty(gitHubEnterprise.ClientId);
            // Bitbucket counts as configured with either the OAuth consumer or the build client
            // id.
            model.BitBucketAuthorizationConfigured = !string.IsNullOrEmpty(bitBucket.ConsumerKey) || !string.IsNullOrEmpty(bitBucket.BuildClientId);
            model.StashAuthorizationConfigured = !string.IsNullOrEmpty(stash.Url) && !string.IsNullOrEmpty(stash.ConsumerKey);
            model.VsoAuthorizationConfigured = !string.IsNullOrEmpty(vso.AppId);
            model.GitLabAuthorizationConfigured = !string.IsNullOrEmpty(gitLab.AppId);
            return model;
        }

        public GeneralSystemSettings GetGeneralSettings()
        {
            return Get<GeneralSystemSettings>();
        }

        public void UpdateGeneralSettings(GeneralSystemSettings settings)
        {
            Update(settings);
        }

        public GitHubSystemSettings GetGitHubSettings()
        {
            return Get<GitHubSystemSettings>();
        }

        public GitHubSystemSettings RequireGitHubSettings()
        {
            // Requires ClientId, the same field that sets GitHubAuthorizationConfigured. The login
            // variant below checks LoginClientId instead.
            return Require(GetGitHubSettings(), s => s.ClientId, "GitHub");
        }

        public GitHubSystemSettings RequireGitHubLoginSettings()
        {
            return Require(GetGitHubSettings(), s => s.LoginClientId, "GitHub login");
        }

        public void UpdateGitHubSettings(GitHubSystemSettings settings)
        {
            Update(settings);
        }

        public GitHubEnterpriseSystemSettings GetGitHubEnterpriseSettings()
        {
            return Get<GitHubEnterpriseSystemSettings>();
        }

        public void UpdateGitHubEnterpriseSettings(GitHubEnterpriseSystemSettings settings)
        {
            Update(settings);
        }

        public BitBucketSystemSettings GetBitBucketSettings()
        {
            return Get<BitBucketSystemSettings>();
        }

        public BitBucketSystemSettings RequireBitBucketSettings()
        {
            // ?? falls back to BuildClientId only when ConsumerKey is null, so an empty
            // ConsumerKey is checked as it is and fails.
            return Require(GetBitBucketSettings(), s => s.ConsumerKey ?? s.BuildClientId, "Bitbucket");
        }

        public void UpdateBitBucketSettings(BitBucketSystemSettings settings)
        {
            Update(settings);
        }

        public StashSystemSettings GetStashSettings()
        {
            return Get<StashSystemSettings>();
        }

        public void UpdateStashSettings(StashSystemSettings settings)
        {
            Update(settings);
        }

        public VsoSystemSettings GetVsoSettings()
        {
            return Get<VsoSystemSettings>();
        }

        public VsoSystemSettings RequireVsoSettings()
        {
            return Require(GetVsoSettings(), s => s.AppId, "Azure DevOps");
        }

        public void UpdateVsoSettings(VsoSystemSettings settings)
        {
            Update(settings);
        }

        public GitLabSystemSettings GetGitLabSettings()
        {
            return Get<GitLabSystemSettings>();
        }

        public GitLabSystemSettings RequireGitLabSettings()
        {
            return Require(GetGitLabSettings(), s => s.AppId, "GitLab");
        }

        public void UpdateGitLabSettings(GitLabSystemSettings settings)
        {
            Update(settings);
        }

        public KilnSystemSettings GetKilnSettings()
        {
            return Get<KilnSystemSettings>();
        }

        public void UpdateKilnSettings(KilnSystemSettings settings)
        {
            Update(settings);
        }

        public EmailSystemSettingsModel GetEmailSettingsModel()
        {
            // Five separate group reads. Each one is cached on its own, so updating one section
            // leaves the others cached.
            return new EmailSystemSettingsModel
            {
                Settings = GetEmailSettings(),
                GmailSettings = GetGmailEmailSettings(),
                MailgunSettings = GetMailgunEmailSettings(),
                SmtpSettings = GetSmtpEmailSettings(),
                SendGridSettings = GetSendGridEmailSettings()
            };
        }

        public EmailSystemSettings GetEmailSettings()
        {
            return Get<EmailSystemSettings>();
        }

        public GmailEmailSystemSettings GetGmailEmailSettings()
        {
            return Get<GmailEmailSystemSettings>();
        }

        public MailgunEmailSystemSettings GetMailgunEmailSettings()
        {
            return Get<MailgunEmailSystemSettings>();
        }

        public SmtpEmailSystemSettings GetSmtpEmailSettings()
        {
            return Get<SmtpEmailSystemSettings>();
        }

        public SendGridEmailSystemSettings GetSendGridEmailSettings()
        {
            return Get<SendGridEmailSystemSettings>();
        }

        public void UpdateEmailSettings(EmailSystemSettingsModel model)
        {
            // Only the sections given are written.
            if (model.Settings != null) Update(model.Settings);
            // Each section commits in its own scope. If a later section fails, the earlier ones
            // are already saved.
            if (model.GmailSettings != null) Update(model.GmailSettings);
            if (model.MailgunSettings != null) Update(model.MailgunSettings);
            if (model.SmtpSettings != null) Update(model.SmtpSettings);
            if (model.SendGridSettings != null) Update(model.SendGridSettings);
        }

        public BuildEnvironmentSystemSettings GetBuildEnvironmentSettings()
        {
            return Get<BuildEnvironmentSystemSettings>();
        }

        public void UpdateBuildEnvironmentSettings(BuildEnvironmentSystemSettings settings)
        {
            Update(settings);
        }

        public RegistrationSystemSettings GetRegistrationSettings()
        {
            return Get<RegistrationSystemSettings>();
        }

        public void UpdateRegistrationSettings(RegistrationSystemSettings settings)
        {
            Update(settings);
        }

        public BuildQuotasSystemSettings GetBuildQuotasSettings()
        {
            return Get<BuildQuotasSystemSettings>();
        }

        public void UpdateBuildQuotasSettings(BuildQuotasSystemSettings settings)
        {
            Update(settings);
        }

        public AccountQuotasSystemSettings GetAccountQuotasSettings()
        {
            return Get<AccountQuotasSystemSettings>();
        }

        public void UpdateAccountQuotasSettings(AccountQuotasSystemSettings settings)
        {
            Update(settings);
        }

        public NewsletterSystemSettings GetNewsletterSettings()
        {
            return Get<NewsletterSystemSettings>();
        }

        public void UpdateNewsletterSettings(NewsletterSystemSettings settings)
        {
            Update(settings);
        }

        public NuGetSystemSettings GetNuGetSettings()
        {
            return Get<NuGetSystemSettings>();
        }

        public void UpdateNuGetSettings(NuGetSystemSettings settings)
        {
            Update(settings);
        }

        public ServerLicensingClientSystemSettings GetServerLicensingClientSettings()
        {
            return Get<ServerLicensingClientSystemSettings>();
        }

        public void UpdateServerLicensingClientSettings(ServerLicensingClientSystemSettings settings)
        {
            Update(settings);
        }

        private T Require<T>(T settings, Func<T, string> requiredValue, string providerName)
        {
            // The selector reads the one field that must be set. A null or empty result throws,
            // with the provider name in the message. Otherwise the same instance is returned
            // unchanged.
            if (string.IsNullOrEmpty(requiredValue(settings)))
            {
                throw new InvalidOperationException($"{providerName} integration is not configured in system settings.");
            }
            return settings;
        }

        private T Get<T>() where T : new()
        {
            // The factory runs only when the class has no cache entry. After that, reads do not
            // touch the database.
            var json = cache.GetOrAdd(typeof(T), type =>
            {
                // Properties without a row keep whatever the class constructor gives them.
                var settings = new T();
                using (var scope = parentScope.BeginLifetimeScope())
                {
                    var encryptionService = scope.Resolve<IEncryptionService>();
                    // Rows are matched by the class's simple name, not its namespace, and all rows
                    // of the group are loaded in one query.
                    var rows = scope.Resolve<ISystemSettingRepository>().GetMany(s => s.Type == type.Name).ToList();
                    foreach (var property in SettingProperties(type))
                    {
                        var row = rows.FirstOrDefault(r => r.Name == property.Name);
                        // A missing row and a row with a null value are treated the same: the
                        // default stays.
                        if (row == null || row.Value == null) continue;
                        // Decryption comes before parsing because Update encrypts the already
                        // serialized text.
                        var value = IsEncrypted(property) ? encryptionService.Decrypt(row.Value) : row.Value;
                        // Strings are stored as they are and all other types as JSON. For example,
                        // an int 5 is stored as "5" and parsed back with its property type.
                        property.SetValue(settings, property.PropertyType == typeof(string) ? value : JsonConvert.DeserializeObject(value, property.PropertyType));
                    }
                }
                // The whole filled object is cached as text, not as a reference.
                return JsonConvert.SerializeObject(settings);
            });
            // Each call deserializes a new object, so changes a caller makes never reach the cache
            // or other callers.
            return JsonConvert.DeserializeObject<T>(json);
        }

        private void Update<T>(T settings)
        {
            var type = typeof(T);
            using (var scope = parentScope.BeginLifetimeScope())
            {
                var encryptionService = scope.Resolve<IEncryptionService>();
                var repository = scope.Resolve<ISystemSettingRepository>();
                // Existing rows are loaded once, and each property below looks up its own row in
                // this list.
                var rows = repository.GetMany(s => s.Type == type.Name).ToList();
                foreach (var property in SettingProperties(type))
                {
                    var value = property.GetValue(settings);
                    // A null value stays null, so the row is stored with a null Value and Get
                    // later leaves the default in place. Strings are written raw and everything
                    // else as JSON, which mirrors the parsing in Get.
                    string text = value == null ? null : property.PropertyType == typeof(string) ? (string)value : JsonConvert.SerializeObject(value);
                    // Only non-null values are encrypted, so a cleared encrypted setting is stored
                    // as null.
                    if (text != null && IsEncrypted(property))
                    {
                        text = encryptionService.Encrypt(text);
                    }

                    var row = rows.FirstOrDefault(r => r.Name == property.Name);
                    // Missing rows are added even when the value is null. After the first update,
                    // every property has a row.
                    if (row == null)
                    {
                        repository.Add(new SystemSetting { Type = type.Name, Name = property.Name, Value = text });
                    }
                    else if (row.Value != text)
                    {
                        // Only rows whose text differs are assigned.
                        row.Value = text;
                    }
                }
                // One commit writes every property of the group together.
                scope.Resolve<IUnitOfWork>().Commit();
            }
            // The entry is dropped only after the commit succeeds. If Commit throws, this line is
            // not reached and the previous cached values remain.
            cache.TryRemove(type, out string removed);
        }

        private static PropertyInfo[] SettingProperties(Type type)
        {
            // Only public instance properties with both getter and setter count, so read-only or
            // write-only properties are neither loaded nor saved.
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite).ToArray();
        }

        private static bool IsEncrypted(PropertyInfo property)
        {
            // A property is treated as encrypted by the presence of the attribute alone. The
            // attribute carries no settings of its own here.
            return property.GetCustomAttribute<EncryptedSettingAttribute>() != null;
        }
    }
}
