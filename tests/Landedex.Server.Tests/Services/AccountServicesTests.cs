/*
 * Tests the account-level services against the server container shared by the class: users and
 * two-factor sign-in, encrypted system settings, template mail, the project NuGet feed, role rules
 * and the anti-abuse lists. Each test opens its own lifetime scope, resolves the services it needs
 * and commits through IUnitOfWork. It then checks the result through the same services or their
 * repositories. All tests share one database, so each fixed email address and account name is used
 * by only one test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;
using NuGet.Packaging;
using NuGet.Versioning;
using OtpNet;
using Xunit;

namespace Landedex.Server.Tests.Services
{
    public class AccountServicesTests : IClassFixture<ServerContainer>
    {
        readonly ServerContainer services;

        public AccountServicesTests(ServerContainer services)
        {
            this.services = services;
        }

        /// <summary>
        /// The user is committed at once, so that later lookups by email and by id find it.
        /// </summary>
        User CreateUser(ILifetimeScope scope, string email, string password)
        {
            var user = scope.Resolve<IUserService>().CreateUser("Ann Smith", email, password);
            scope.Resolve<IUnitOfWork>().Commit();
            return user;
        }

        [Fact]
        public void UserPasswordIsCheckedAndOtpVerified()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var users = scope.Resolve<IUserService>();
            var user = CreateUser(scope, "ann@example.com", "s3cret-pass");

            // VerifyUser gives back the matching user for the right password, and null rather than
            // an exception for a wrong one.
            Assert.Equal(user.UserId, users.VerifyUser("ann@example.com", "s3cret-pass").UserId);
            Assert.Null(users.VerifyUser("ann@example.com", "wrong-pass"));

            var setup = users.GetTwoFactorSetupModel(user);
            // The setup's secret key is Base32. Decoding it and computing the current TOTP, as an
            // authenticator app would, gives the code that EnableTwoFactor needs to accept.
            setup.AuthCode = new Totp(Base32Encoding.ToBytes(setup.SecretKey)).ComputeTotp();
            users.EnableTwoFactor(user, setup);

            // Once enabled, a freshly computed TOTP code passes, and so does a recovery code in
            // place of a TOTP.
            Assert.True(users.VerifyTwoFactor(user, new Totp(Base32Encoding.ToBytes(setup.SecretKey)).ComputeTotp()));
            Assert.True(users.VerifyTwoFactor(user, setup.RecoveryCodes[0]));
            // A recovery code is good once.
            Assert.False(users.VerifyTwoFactor(user, setup.RecoveryCodes[0]));
        }

        [Fact]
        public void SystemSettingIsSavedEncryptedAndReadBack()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var settings = scope.Resolve<ISystemSettingsService>();
            settings.UpdateEmailSettings(new EmailSystemSettingsModel
            {
                SmtpSettings = new SmtpEmailSystemSettings { SmtpHost = "127.0.0.1:2525", SmtpUsername = "mailer", SmtpPassword = "smtp-secret" }
            });

            // The password is stored as its own row, keyed by the settings type name and the
            // property name, and that row does not hold the plain text.
            var stored = scope.Resolve<ISystemSettingRepository>().Get(s => s.Type == nameof(SmtpEmailSystemSettings) && s.Name == "SmtpPassword");
            Assert.NotEqual("smtp-secret", stored.Value);
            // Reading the settings through the service gives the password back decrypted, and the
            // host as it was given.
            var smtp = settings.GetSmtpEmailSettings();
            Assert.Equal("127.0.0.1:2525", smtp.SmtpHost);
            Assert.Equal("smtp-secret", smtp.SmtpPassword);
        }

        [Fact]
        public async Task EmailFromTemplateIsSentThroughSmtp()
        {
            using var smtpServer = new LocalSmtpServer();

            using var scope = services.Container.BeginLifetimeScope();
            scope.Resolve<ISystemSettingsService>().UpdateEmailSettings(new EmailSystemSettingsModel
            {
                Settings = new EmailSystemSettings { Method = "smtp", NotificationsEmail = "ci@localhost", NotificationsName = "LandeDex CI" },
                SmtpSettings = new SmtpEmailSystemSettings { SmtpHost = "127.0.0.1:" + smtpServer.Port }
            });

            // The inviter's name contains & and ' so that the assertions can tell the plain-text
            // body from the HTML-encoded one.
            await scope.Resolve<IEmailService>().SendEmail("bob@example.com", "Bob", "InviteAccountUser", new
            {
                InviterFullName = "Ann Smith & O'Hara",
                InviterEmail = "ann@example.com",
                AccountName = "Acme",
                RoleName = "User",
                InvitationUrl = "http://localhost/signup?invitation=abc"
            });

            var message = await smtpServer.Received;
            Assert.Equal("Ann Smith & O'Hara invited you to Acme on LandeDex", message.Subject);
            Assert.Equal("ci@localhost", message.From.Mailboxes.Single().Address);
            Assert.Equal("bob@example.com", message.To.Mailboxes.Single().Address);
            Assert.Contains("Ann Smith & O'Hara (ann@example.com) invited you", message.TextBody);
            Assert.Contains("http://localhost/signup?invitation=abc", message.TextBody);
            // In the HTML body, & becomes &amp; and ' becomes &#39;, while the URL is placed into
            // the href unchanged.
            Assert.Contains("Ann Smith &amp; O&#39;Hara", message.HtmlBody);
            Assert.Contains("href=\"http://localhost/signup?invitation=abc\"", message.HtmlBody);
        }

        [Fact]
        public async Task NuGetPackageIsPushedToProjectFeedAndListed()
        {
            using var scope = services.Container.BeginLifetimeScope();
            // The fixture's constructor created the system account, so the test can use it without
            // adding one.
            var account = scope.Resolve<IAccountRepository>().Get(a => a.Name == "system");
            var project = new Project { Account = account, Name = "Tools", Slug = "tools", Created = DateTime.UtcNow };
            scope.Resolve<IProjectRepository>().Add(project);
            scope.Resolve<IUnitOfWork>().Commit();

            // The package is written inside DataDir, and the fixture deletes that folder when it
            // is disposed.
            var packagePath = Path.Combine(services.DataDir, "Acme.Tools.1.2.0.nupkg");
            var packageBuilder = new PackageBuilder { Id = "Acme.Tools", Version = NuGetVersion.Parse("1.2.0"), Description = "Acme tools" };
            packageBuilder.Authors.Add("Acme");
            // The single file under lib/net8.0 is why the listed package reports net8.0 as its
            // supported framework.
            packageBuilder.Files.Add(new PhysicalPackageFile(new MemoryStream(new byte[] { 1, 2, 3 })) { TargetPath = "lib/net8.0/readme.txt" });
            using (var file = File.Create(packagePath))
            {
                packageBuilder.Save(file);
            }

            var nuget = scope.Resolve<INuGetServiceV2>();
            var feed = nuget.GetProjectFeed(project);
            await nuget.AddPackage(feed.FeedId, packagePath);

            var feedModel = await nuget.GetCachedFeedById(feed.FeedId);
            // Filtering on IsLatestVersion returns just the one pushed version.
            var packages = (await nuget.GetPackages(feedModel, new ODataRequestArgs { Filter = "IsLatestVersion" })).ToList();
            Assert.Equal("Acme.Tools", Assert.Single(packages).Id);
            Assert.Equal("1.2.0", packages[0].Version);
            Assert.Equal("net8.0", packages[0].SupportedFrameworks);
            using var download = await nuget.DownloadPackage(packages[0]);
            using var copy = new MemoryStream();
            await download.CopyToAsync(copy);
            // The downloaded stream is byte for byte the .nupkg file that was pushed.
            Assert.Equal(File.ReadAllBytes(packagePath), copy.ToArray());

            // The same version cannot be pushed twice.
            await Assert.ThrowsAsync<ResourceAlreadyExistsException>(() => nuget.AddPackage(feed.FeedId, packagePath));
        }

        [Fact]
        public void UserWithTakenEmailIsRefused()
        {
            using var scope = services.Container.BeginLifetimeScope();
            CreateUser(scope, "taken@example.com", "pass-1234");
            // The second user differs in name and password, but the shared email alone is enough
            // for it to be refused.
            Assert.Throws<BusinessLogicException>(() => scope.Resolve<IUserService>().CreateUser("Other", "taken@example.com", "pass-5678"));
        }

        [Fact]
        public void CustomRoleCannotHoldSystemPermission()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var account = new Account { Name = "roles", Created = DateTime.UtcNow };
            scope.Resolve<IAccountRepository>().Add(account);
            scope.Resolve<IUnitOfWork>().Commit();

            // ConfigureSystemSettings is a system permission, so a custom role that asks for it is
            // refused.
            Assert.Throws<BusinessLogicException>(() => scope.Resolve<IRoleService>().AddRole(account, "Operators", new[] { Permission.ConfigureSystemSettings }));
        }

        [Fact]
        public void AntiAbuseListsMatchByDomainAndAddress()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var encryption = scope.Resolve<IEncryptionService>();
            scope.Resolve<IFreeEmailRepository>().Add(new FreeEmail { Domain = "freemail.test" });
            // This domain is stored as its SHA-1 hash with the Sha1 flag set, and it still matches
            // a plain address below.
            scope.Resolve<IFreeEmailRepository>().Add(new FreeEmail { Domain = encryption.Sha1("throwaway.test"), Sha1 = true, Disposable = true });
            scope.Resolve<ISpamEmailRepository>().Add(new SpamEmail { Domain = "spam.test" });
            scope.Resolve<IBlacklistedIPRepository>().Add(new BlacklistedIP { Address = "10.1.2.3" });
            scope.Resolve<IUnitOfWork>().Commit();

            var antiAbuse = scope.Resolve<IAntiAbuseService>();
            // FreeMail.test matches the stored freemail.test, so domains are compared regardless
            // of case.
            Assert.True(antiAbuse.IsFreeEmail("joe@FreeMail.test"));
            // Being a free domain does not make it disposable, since that flag is set only on the
            // other entry.
            Assert.False(antiAbuse.IsDisposableEmail("joe@freemail.test"));
            Assert.True(antiAbuse.IsDisposableEmail("joe@throwaway.test"));
            Assert.True(antiAbuse.IsSpamEmail("joe@spam.test"));
            Assert.False(antiAbuse.IsSpamEmail("joe@freemail.test"));
            Assert.True(antiAbuse.IsBlacklistedIP("10.1.2.3"));
            Assert.False(antiAbuse.IsBlacklistedIP("10.1.2.4"));
        }
    }
}
