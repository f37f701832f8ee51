/*
 * Registers the application's services with Autofac. Most types are bound to their interface.
 * Interchangeable implementations are registered under string keys, and a caller picks one by
 * resolving with a key such as "gitHub", "Slack" or "Docker". Registrations without a lifetime
 * call use Autofac's default, which creates a new instance for every resolve. The security
 * contexts get one instance per lifetime scope, and a few stateful services are singletons.
 */
using Autofac;

namespace Landedex.Services
{
    /// <summary>
    /// The base type is written fully qualified because this class is itself named Module.
    /// </summary>
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // All components resolved within one lifetime scope share a single instance, and a new
            // child scope gets a fresh one.
            builder.RegisterType<SecurityContext>().As<ISecurityContext>().InstancePerLifetimeScope();
            builder.RegisterType<HostAgentSecurityContext>().As<IHostAgentSecurityContext>().InstancePerLifetimeScope();
            builder.RegisterType<BuildAgentSecurityContext>().As<IBuildAgentSecurityContext>().InstancePerLifetimeScope();

            // top-level services
            builder.RegisterType<AuthorizationService>().As<IAuthorizationService>().InstancePerLifetimeScope();
            // Without a lifetime call, every resolve or constructor injection receives its own new
            // instance.
            builder.RegisterType<EncryptionService>().As<IEncryptionService>();
            builder.RegisterType<AccountService>().As<IAccountService>();
            builder.RegisterType<AccountQuotasService>().As<IAccountQuotasService>();
            builder.RegisterType<AccountUserService>().As<IAccountUserService>();
            builder.RegisterType<RoleService>().As<IRoleService>();
            builder.RegisterType<SetupService>().As<ISetupService>();
            builder.RegisterType<UserService>().As<IUserService>();
            builder.RegisterType<OtpService>().As<IOtpService>();
            builder.RegisterType<AdminAccountService>().As<IAdminAccountService>();
            builder.RegisterType<AntiAbuseService>().As<IAntiAbuseService>();
            builder.RegisterType<ServerLicensingClientService>().As<IServerLicensingClientService>();
            builder.RegisterType<GitHubTeamService>().As<IGitHubTeamService>();
            builder.RegisterType<GitHubMarketplaceService>().As<IGitHubMarketplaceService>();
            builder.RegisterType<TimeZoneService>().As<ITimeZoneService>();
            builder.RegisterType<RecaptchaService>().As<IRecaptchaService>();
            builder.RegisterType<TemplateService>().As<ITemplateService>();
            builder.RegisterType<ProjectService>().As<IProjectService>();
            builder.RegisterType<ProjectUtilityService>().As<IProjectUtilityService>();
            builder.RegisterType<BuildService>().As<IBuildService>();
            builder.RegisterType<BuildJobService>().As<IBuildJobService>();
            builder.RegisterType<BuildJobQuotasService>().As<IBuildJobQuotasService>();
            builder.RegisterType<DeploymentService>().As<IDeploymentService>();
            builder.RegisterType<DeploymentJobService>().As<IDeploymentJobService>();
            builder.RegisterType<DeploymentWorkerService>().As<IDeploymentWorkerService>();
            builder.RegisterType<DeletionService>().As<IDeletionService>();
            builder.RegisterType<NuGetServiceV2>().As<INuGetServiceV2>();
            builder.RegisterType<JobService>().As<IJobService>();
            builder.RegisterType<JobDetailsStorageServiceFactory>().As<IJobDetailsStorageServiceFactory>();
            builder.RegisterType<DeploymentEnvironmentService>().As<IDeploymentEnvironmentService>();
            builder.RegisterType<DeploymentDeletionService>().As<IDeploymentDeletionService>();
            builder.RegisterType<BuildWorkerImageService>().As<IBuildWorkerImageService>();
            // There is one instance for the container's lifetime. Anything it gets through its
            // constructor is kept just as long.
            builder.RegisterType<SystemSettingsService>().As<ISystemSettingsService>().SingleInstance();
            builder.RegisterType<SslManagementService>().As<ISslManagementService>();

            // One type is exposed under several services. With the default lifetime, resolving
            // IGitHubService and IGitHubApiService still gives two separate instances.
            builder.RegisterType<GitHubService>().As<IGitHubService>().As<IGitHubApiService>().Keyed<ISourceControlProvider>("gitHub");
            // IGitHubApiService is also registered just above. A plain resolve returns this later
            // registration, while resolving IEnumerable<IGitHubApiService> returns both.
            builder.RegisterType<GitHubEnterpriseService>().As<IGitHubApiService>().As<IGitHubEnterpriseService>().Keyed<ISourceControlProvider>("gitHubEnterprise");
            builder.RegisterType<BitBucketService>().As<IBitBucketService>().Keyed<ISourceControlProvider>("bitBucket");
            builder.RegisterType<KilnService>().As<IKilnService>().Keyed<ISourceControlProvider>("kiln");
            builder.RegisterType<VsoService>().As<IVsoService>().Keyed<ISourceControlProvider>("vso");
            // IGitLabApiService has two registrations as well, and a plain resolve yields the
            // GitLabEnterpriseService registered next.
            builder.RegisterType<GitLabService>().As<IGitLabService>().As<IGitLabApiService>().Keyed<ISourceControlProvider>("gitLab");
            builder.RegisterType<GitLabEnterpriseService>().As<IGitLabEnterpriseService>().As<IGitLabApiService>().Keyed<ISourceControlProvider>("gitLabEnterprise");
            builder.RegisterType<GiteaService>().As<IGiteaService>().Keyed<ISourceControlProvider>("gitea");
            builder.RegisterType<StashService>().As<IStashService>().Keyed<ISourceControlProvider>("stash");
            // These three types have keys only, so they can be reached only through ResolveKeyed
            // with "git", "mercurial" or "subversion".
            builder.RegisterType<GitService>().Keyed<ISourceControlProvider>("git");
            builder.RegisterType<MercurialService>().Keyed<ISourceControlProvider>("mercurial");
            builder.RegisterType<SubversionService>().Keyed<ISourceControlProvider>("subversion");
            
            // Both are singletons, so every consumer shares the same instance.
            builder.RegisterType<CancellationTokenService>().As<ICancellationTokenService>().SingleInstance();
            builder.RegisterType<EventLogService>().As<IEventLogService>().SingleInstance();


            // Keys are scoped to the service type, so "sql" under IJobDetailsStorageService and
            // under IEventLogStorageService do not clash.
            builder.RegisterType<SqlServerJobDetailsStorageService>().Keyed<IJobDetailsStorageService>("sql");
            builder.RegisterType<SqlServerEventLogStorageService>().Keyed<IEventLogStorageService>("sql");
            builder.RegisterType<LandedexStorageBuildCacheService>().Keyed<IBuildCacheService>("Landedex");

            builder.RegisterType<BuildJobRemoteConsoleClient>().As<IBuildJobRemoteConsoleClient>();
            builder.RegisterType<DeploymentJobRemoteConsoleClient>().As<IDeploymentJobRemoteConsoleClient>();

            // test parsers
            builder.RegisterType<MSTestTestResultsParser>().Keyed<ITestResultsParser>("MSTest").Keyed<ITestResultsParser>("mstest");
            // String keys are compared case-sensitively. Because both spellings are registered,
            // "xUnit" and "xunit" resolve, but "XUnit" does not.
            builder.RegisterType<XUnitTestResultsParser>().Keyed<ITestResultsParser>("xUnit").Keyed<ITestResultsParser>("xunit");
            builder.RegisterType<NUnitTestResultsParser>().Keyed<ITestResultsParser>("NUnit").Keyed<ITestResultsParser>("nunit");
            builder.RegisterType<NUnit3TestResultsParser>().Keyed<ITestResultsParser>("NUnit3").Keyed<ITestResultsParser>("nunit3");
            builder.RegisterType<JUnitTestResultsParser>().Keyed<ITestResultsParser>("JUnit").Keyed<ITestResultsParser>("junit");
            
            // build
            builder.RegisterType<BuildManager>().As<IBuildManager>().SingleInstance();

            // notifications
            builder.RegisterType<WebhookBuildNotificationService>().Keyed<IBuildNotificationService>("Webhook");
            // Only one casing is registered for each notification type, so "Email" resolves but
            // "email" does not.
            builder.RegisterType<EmailBuildNotificationService>().Keyed<IBuildNotificationService>("Email");
            builder.RegisterType<HipChatBuildNotificationService>().Keyed<IBuildNotificationService>("HipChat");
            builder.RegisterType<SlackBuildNotificationService>().Keyed<IBuildNotificationService>("Slack");
            builder.RegisterType<CampfireBuildNotificationService>().Keyed<IBuildNotificationService>("Campfire");
            builder.RegisterType<VsoTeamRoomBuildNotificationService>().Keyed<IBuildNotificationService>("VSOTeamRoom");
            builder.RegisterType<VsoWorkItemBuildNotificationService>().Keyed<IBuildNotificationService>("VSOWorkItem");
            builder.RegisterType<GitHubPullRequestBuildNotificationService>().Keyed<IBuildNotificationService>("GitHubPullRequest");


            // email
            builder.RegisterType<EmailService>().As<IEmailService>();
            builder.RegisterType<EmailSenderFactoryService>().As<IEmailSenderFactoryService>();
            builder.RegisterType<GmailEmailSenderService>().Keyed<IEmailSenderService>("Gmail");
            // Mailgun is also the only IMailingListService here. A plain resolve of that interface
            // creates an instance separate from the one resolved by key.
            builder.RegisterType<MailgunEmailSenderService>().Keyed<IEmailSenderService>("Mailgun").As<IMailingListService>(); 
            builder.RegisterType<SmtpEmailSenderService>().Keyed<IEmailSenderService>("SMTP");
            builder.RegisterType<SendGridEmailSenderService>().Keyed<IEmailSenderService>("SendGrid");

            // newsletters
            builder.RegisterType<NewsletterService>().As<INewsletterService>();

            // tasks
            builder.RegisterType<ScheduleService>().As<IScheduleService>();
            // The scheduler is a single instance, so all its callers share one scheduler.
            builder.RegisterType<Scheduler>().As<IScheduler>().SingleInstance();

            // deployment providers
            builder.RegisterType<AgentDeploymentProvider>().Keyed<Landedex.Deploy.IDeploymentProvider>("Agent");

            // "FileSystem" is the only artifact storage key registered here.
            builder.RegisterType<FileSystemArtifactStorageService>().Keyed<IArtifactStorageService>("FileSystem");
            builder.RegisterType<ArtifactStorageConfigurationService>().As<IArtifactStorageConfigurationService>();

            // build cloud
            builder.RegisterType<BuildCloudConfigurationService>().As<IBuildCloudConfigurationService>();
            builder.RegisterType<BuildCacheConfigurationService>().As<IBuildCacheConfigurationService>();
            // Build cloud types are chosen by key, for example "HyperV", "Azure" or "LocalDocker".
            builder.RegisterType<HyperVBuildCloudService>().Keyed<IBuildCloudService>("HyperV");
            builder.RegisterType<GceBuildCloudService>().Keyed<IBuildCloudService>("GCE");
            // Helper services for the cloud back ends are bound by interface, with a new instance
            // for each resolve.
            builder.RegisterType<GoogleComputeEngineService>().As<IGoogleComputeEngineService>();
            builder.RegisterType<AzureBuildCloudService>().Keyed<IBuildCloudService>("Azure");
            builder.RegisterType<AzureVirtualMachinesService>().As<IAzureVirtualMachinesService>();
            builder.RegisterType<DockerBuildCloudService>().Keyed<IBuildCloudService>("Docker");
            builder.RegisterType<ProcessBuildCloudService>().Keyed<IBuildCloudService>("Process");
            builder.RegisterType<LocalProcessBuildCloudService>().Keyed<IBuildCloudService>("LocalProcess");
            builder.RegisterType<LocalDockerBuildCloudService>().Keyed<IBuildCloudService>("LocalDocker");
            builder.RegisterType<AmazonEC2BuildCloudService>().Keyed<IBuildCloudService>("AmazonEC2");
            builder.RegisterType<AmazonEC2VirtualMachinesService>().As<IAmazonEC2VirtualMachinesService>();
            builder.RegisterType<ParallelsBuildCloudService>().Keyed<IBuildCloudService>("Parallels");
        }
    }
}
