using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using NuGet.Packaging;
using NuGet.Versioning;
using OtpNet;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace Landedex.Server.Tests.Services
{
    /// <summary>
    /// A SQLite database brought up by its migrations, in a container of the data access and
    /// SQLite modules, the memory cache module, and this area's services registered as
    /// Services.Module registers them.
    /// </summary>
    public sealed class ServicesContainer : IDisposable
    {
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "landedex-services-" + Guid.NewGuid().ToString("N"));
        public readonly IContainer Container;

        class Settings : IApplicationSettings
        {
            public Dictionary<string, string> Values = new Dictionary<string, string>();
            public T GetSettings<T>() where T : new() => new T();
            public string GetSetting(string settingName) => Values.TryGetValue(settingName, out var value) ? value : null;
        }

        public ServicesContainer()
        {
            var settings = new Settings();
            settings.Values["System.DataDir"] = DataDir;
            settings.Values["Database.SQLiteConnectionString"] = "Data Source=[DataDir]/landedex.db;Pooling=False";
            settings.Values["Security.MasterKey"] = "test-master-key";
            settings.Values["Security.MasterKeySalt"] = "test-salt";
            settings.Values["Messaging.BuildManagerQueueName"] = "build-manager";
            settings.Values["System.MaximumJobTimeoutMinutes"] = "60";

            var builder = new ContainerBuilder();
            builder.RegisterInstance(settings).As<IApplicationSettings>();
            builder.RegisterModule<Landedex.DataAccess.Module>();
            builder.RegisterModule<Landedex.DataAccess.SQLite.Module>();
            builder.RegisterModule<MemoryCacheModule>();
            // The host's logging.
            builder.RegisterGeneric(typeof(Microsoft.Extensions.Logging.Abstractions.NullLogger<>)).As(typeof(Microsoft.Extensions.Logging.ILogger<>));
            // As Services.Module registers them.
            builder.RegisterType<EncryptionService>().As<IEncryptionService>();
            builder.RegisterType<RoleService>().As<IRoleService>();
            builder.RegisterType<UserService>().As<IUserService>();
            builder.RegisterType<OtpService>().As<IOtpService>();
            builder.RegisterType<AntiAbuseService>().As<IAntiAbuseService>();
            builder.RegisterType<RecaptchaService>().As<IRecaptchaService>();
            builder.RegisterType<TemplateService>().As<ITemplateService>();
            builder.RegisterType<NuGetServiceV2>().As<INuGetServiceV2>();
            builder.RegisterType<SystemSettingsService>().As<ISystemSettingsService>().SingleInstance();
            builder.RegisterType<AccountQuotasService>().As<IAccountQuotasService>();
            builder.RegisterType<EmailService>().As<IEmailService>();
            builder.RegisterType<EmailSenderFactoryService>().As<IEmailSenderFactoryService>();
            builder.RegisterType<GmailEmailSenderService>().Keyed<IEmailSenderService>("Gmail");
            builder.RegisterType<MailgunEmailSenderService>().Keyed<IEmailSenderService>("Mailgun").As<IMailingListService>();
            builder.RegisterType<SmtpEmailSenderService>().Keyed<IEmailSenderService>("SMTP");
            builder.RegisterType<SendGridEmailSenderService>().Keyed<IEmailSenderService>("SendGrid");
            builder.RegisterType<FileSystemArtifactStorageService>().Keyed<IArtifactStorageService>("FileSystem");
            builder.RegisterType<ArtifactStorageConfigurationService>().As<IArtifactStorageConfigurationService>();
            // Setup and deployments, with the services they call.
            builder.RegisterType<SecurityContext>().As<ISecurityContext>().InstancePerLifetimeScope();
            builder.RegisterType<AuthorizationService>().As<IAuthorizationService>().InstancePerLifetimeScope();
            builder.RegisterType<AccountService>().As<IAccountService>();
            builder.RegisterType<AccountUserService>().As<IAccountUserService>();
            builder.RegisterType<SetupService>().As<ISetupService>();
            builder.RegisterType<ServerLicensingClientService>().As<IServerLicensingClientService>();
            builder.RegisterType<TimeZoneService>().As<ITimeZoneService>();
            builder.RegisterType<BuildService>().As<IBuildService>();
            builder.RegisterType<BuildJobService>().As<IBuildJobService>();
            builder.RegisterType<DeploymentService>().As<IDeploymentService>();
            builder.RegisterType<DeploymentJobService>().As<IDeploymentJobService>();
            builder.RegisterType<JobService>().As<IJobService>();
            builder.RegisterType<JobDetailsStorageServiceFactory>().As<IJobDetailsStorageServiceFactory>();
            builder.RegisterType<DeploymentEnvironmentService>().As<IDeploymentEnvironmentService>();
            builder.RegisterType<DeploymentDeletionService>().As<IDeploymentDeletionService>();
            builder.RegisterType<BuildWorkerImageService>().As<IBuildWorkerImageService>();
            builder.RegisterType<CancellationTokenService>().As<ICancellationTokenService>().SingleInstance();
            builder.RegisterType<EventLogService>().As<IEventLogService>().SingleInstance();
            builder.RegisterType<SqlServerJobDetailsStorageService>().Keyed<IJobDetailsStorageService>("sql");
            builder.RegisterType<SqlServerEventLogStorageService>().Keyed<IEventLogStorageService>("sql");
            builder.RegisterType<BuildJobRemoteConsoleClient>().As<IBuildJobRemoteConsoleClient>();
            builder.RegisterType<BuildCloudConfigurationService>().As<IBuildCloudConfigurationService>();
            builder.RegisterType<BuildCacheConfigurationService>().As<IBuildCacheConfigurationService>();
            builder.RegisterType<LocalProcessBuildCloudService>().Keyed<IBuildCloudService>("LocalProcess");
            builder.RegisterType<LocalDockerBuildCloudService>().Keyed<IBuildCloudService>("LocalDocker");
            builder.RegisterModule<MemoryQueueModule>();
            // The host's events, going nowhere.
            builder.RegisterInstance(DispatchProxy.Create<IAccountEvents, Builds.BuildServiceTests.NoEvents>());
            builder.RegisterInstance(DispatchProxy.Create<IProjectEvents, Builds.BuildServiceTests.NoEvents>());
            builder.RegisterInstance(DispatchProxy.Create<IBuildJobEvents, Builds.BuildServiceTests.NoEvents>());
            builder.RegisterInstance(DispatchProxy.Create<IDeploymentEnvironmentEvents, Builds.BuildServiceTests.NoEvents>());
            Container = builder.Build();

            using var scope = Container.BeginLifetimeScope();
            scope.Resolve<IDatabaseFactory>().GetContext().Database.Migrate();
            scope.Resolve<IQueueingService>().CreateQueueAsync("build-manager").Wait();
        }

        public void Dispose()
        {
            Container.Dispose();
            if (Directory.Exists(DataDir))
            {
                Directory.Delete(DataDir, true);
            }
        }
    }

    public class AccountServicesTests : IClassFixture<ServicesContainer>
    {
        readonly ServicesContainer services;

        public AccountServicesTests(ServicesContainer services)
        {
            this.services = services;
        }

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

            Assert.Equal(user.UserId, users.VerifyUser("ann@example.com", "s3cret-pass").UserId);
            Assert.Null(users.VerifyUser("ann@example.com", "wrong-pass"));

            var setup = users.GetTwoFactorSetupModel(user);
            setup.AuthCode = new Totp(Base32Encoding.ToBytes(setup.SecretKey)).ComputeTotp();
            users.EnableTwoFactor(user, setup);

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

            var stored = scope.Resolve<ISystemSettingRepository>().Get(s => s.Type == nameof(SmtpEmailSystemSettings) && s.Name == "SmtpPassword");
            Assert.NotEqual("smtp-secret", stored.Value);
            var smtp = settings.GetSmtpEmailSettings();
            Assert.Equal("127.0.0.1:2525", smtp.SmtpHost);
            Assert.Equal("smtp-secret", smtp.SmtpPassword);
        }

        class Store : MessageStore
        {
            public readonly TaskCompletionSource<MimeMessage> Received = new TaskCompletionSource<MimeMessage>();

            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                Received.TrySetResult(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
                return Task.FromResult(SmtpResponse.Ok);
            }
        }

        [Fact]
        public async Task EmailFromTemplateIsSentThroughSmtp()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var store = new Store();
            var provider = new SmtpServer.ComponentModel.ServiceProvider();
            provider.Add(store);
            var options = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port))).Build();
            using var stop = new CancellationTokenSource();
            var server = new SmtpServer.SmtpServer(options, provider).StartAsync(stop.Token);

            using var scope = services.Container.BeginLifetimeScope();
            scope.Resolve<ISystemSettingsService>().UpdateEmailSettings(new EmailSystemSettingsModel
            {
                Settings = new EmailSystemSettings { Method = "smtp", NotificationsEmail = "ci@localhost", NotificationsName = "LandeDex CI" },
                SmtpSettings = new SmtpEmailSystemSettings { SmtpHost = "127.0.0.1:" + port }
            });

            await scope.Resolve<IEmailService>().SendEmail("bob@example.com", "Bob", "InviteAccountUser", new
            {
                InviterFullName = "Ann Smith",
                InviterEmail = "ann@example.com",
                AccountName = "Acme",
                RoleName = "User",
                InvitationUrl = "http://localhost/signup?invitation=abc"
            });

            var message = await store.Received.Task.WaitAsync(TimeSpan.FromSeconds(30));
            stop.Cancel();
            Assert.Equal("Ann Smith invited you to Acme on LandeDex", message.Subject);
            Assert.Equal("ci@localhost", message.From.Mailboxes.Single().Address);
            Assert.Equal("bob@example.com", message.To.Mailboxes.Single().Address);
            Assert.Contains("http://localhost/signup?invitation=abc", message.TextBody);
            Assert.Contains("href=\"http://localhost/signup?invitation=abc\"", message.HtmlBody);
        }

        [Fact]
        public async Task NuGetPackageIsPushedToProjectFeedAndListed()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var account = scope.Resolve<IAccountRepository>().Get(a => a.AccountId == 1);
            if (account == null)
            {
                account = new Account { Name = "system", IsAdmin = true, Created = DateTime.UtcNow };
                scope.Resolve<IAccountRepository>().Add(account);
                scope.Resolve<IUnitOfWork>().Commit();
            }
            var project = new Project { Account = account, Name = "Tools", Slug = "tools", Created = DateTime.UtcNow };
            scope.Resolve<IProjectRepository>().Add(project);
            scope.Resolve<IUnitOfWork>().Commit();

            // The system artifact storage, as setup makes it.
            scope.Resolve<IArtifactStorageConfigurationService>().AddStorage(account, new AddArtifactStorageConfigurationRequest
            {
                Name = "system-artifacts",
                StorageType = "FileSystem",
                Settings = new ArtifactStorageSettingsFileSystem { Path = Path.Combine(services.DataDir, "artifacts") }
            });
            var systemSettings = scope.Resolve<ISystemSettingsService>();
            var buildEnvironment = systemSettings.GetBuildEnvironmentSettings();
            buildEnvironment.ArtifactStorage = "system-artifacts";
            systemSettings.UpdateBuildEnvironmentSettings(buildEnvironment);

            var packagePath = Path.Combine(services.DataDir, "Acme.Tools.1.2.0.nupkg");
            var packageBuilder = new PackageBuilder { Id = "Acme.Tools", Version = NuGetVersion.Parse("1.2.0"), Description = "Acme tools" };
            packageBuilder.Authors.Add("Acme");
            packageBuilder.Files.Add(new PhysicalPackageFile(new MemoryStream(new byte[] { 1, 2, 3 })) { TargetPath = "lib/net8.0/readme.txt" });
            using (var file = File.Create(packagePath))
            {
                packageBuilder.Save(file);
            }

            var nuget = scope.Resolve<INuGetServiceV2>();
            var feed = nuget.GetProjectFeed(project);
            await nuget.AddPackage(feed.FeedId, packagePath);

            var feedModel = await nuget.GetCachedFeedById(feed.FeedId);
            var packages = (await nuget.GetPackages(feedModel, new ODataRequestArgs { Filter = "IsLatestVersion" })).ToList();
            Assert.Equal("Acme.Tools", Assert.Single(packages).Id);
            Assert.Equal("1.2.0", packages[0].Version);
            Assert.Equal("net8.0", packages[0].SupportedFrameworks);
            using var download = await nuget.DownloadPackage(packages[0]);
            using var copy = new MemoryStream();
            await download.CopyToAsync(copy);
            Assert.Equal(File.ReadAllBytes(packagePath), copy.ToArray());

            // The same version cannot be pushed twice.
            await Assert.ThrowsAsync<ResourceAlreadyExistsException>(() => nuget.AddPackage(feed.FeedId, packagePath));
        }

        [Fact]
        public void UserWithTakenEmailIsRefused()
        {
            using var scope = services.Container.BeginLifetimeScope();
            CreateUser(scope, "taken@example.com", "pass-1234");
            Assert.Throws<BusinessLogicException>(() => scope.Resolve<IUserService>().CreateUser("Other", "taken@example.com", "pass-5678"));
        }

        [Fact]
        public void CustomRoleCannotHoldSystemPermission()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var account = new Account { Name = "roles", Created = DateTime.UtcNow };
            scope.Resolve<IAccountRepository>().Add(account);
            scope.Resolve<IUnitOfWork>().Commit();

            Assert.Throws<BusinessLogicException>(() => scope.Resolve<IRoleService>().AddRole(account, "Operators", new[] { Permission.ConfigureSystemSettings }));
        }

        [Fact]
        public void AntiAbuseListsMatchByDomainAndAddress()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var encryption = scope.Resolve<IEncryptionService>();
            scope.Resolve<IFreeEmailRepository>().Add(new FreeEmail { Domain = "freemail.test" });
            scope.Resolve<IFreeEmailRepository>().Add(new FreeEmail { Domain = encryption.Sha1("throwaway.test"), Sha1 = true, Disposable = true });
            scope.Resolve<ISpamEmailRepository>().Add(new SpamEmail { Domain = "spam.test" });
            scope.Resolve<IBlacklistedIPRepository>().Add(new BlacklistedIP { Address = "10.1.2.3" });
            scope.Resolve<IUnitOfWork>().Commit();

            var antiAbuse = scope.Resolve<IAntiAbuseService>();
            Assert.True(antiAbuse.IsFreeEmail("joe@FreeMail.test"));
            Assert.False(antiAbuse.IsDisposableEmail("joe@freemail.test"));
            Assert.True(antiAbuse.IsDisposableEmail("joe@throwaway.test"));
            Assert.True(antiAbuse.IsSpamEmail("joe@spam.test"));
            Assert.False(antiAbuse.IsSpamEmail("joe@freemail.test"));
            Assert.True(antiAbuse.IsBlacklistedIP("10.1.2.3"));
            Assert.False(antiAbuse.IsBlacklistedIP("10.1.2.4"));
        }
    }
}
