/*
 * Registers the data-access services with an Autofac container, mapping each repository class to
 * its interface and the unit of work to IUnitOfWork. Autofac calls Load once when this module is
 * added to a ContainerBuilder, and after the container is built, code asks for the interfaces
 * rather than the concrete classes. The unit of work is the only registration with an explicit
 * lifetime. Each repository gets Autofac's default lifetime.
 */
using Autofac;
using Landedex.Repositories;

namespace Landedex.DataAccess
{
	/// <summary>
	/// The base type is written fully qualified because this class is itself named Module, so an
	/// unqualified Module would refer to this class and not to Autofac's.
	/// </summary>
	public class Module : Autofac.Module
	{
		/// <summary>
		/// Registration order does not matter here, because each interface is mapped exactly once.
		/// If another module registered the same interface, Autofac would resolve whichever
		/// registration came last.
		/// </summary>
		protected override void Load(ContainerBuilder builder)
		{
			// InstancePerLifetimeScope gives one UnitOfWork per lifetime scope. Every resolution
			// of IUnitOfWork within a scope returns the same object, and a child scope gets a new
			// one. Changing this to the default lifetime would give each resolution a separate
			// instance.
			builder.RegisterType<UnitOfWork>().As<IUnitOfWork>().InstancePerLifetimeScope();

			// With no lifetime given, Autofac uses instance-per-dependency, so every resolution
			// creates a new repository object. Each of these registrations exposes only the named
			// interface, so the concrete class itself cannot be resolved directly.
			builder.RegisterType<AccountRepository>().As<IAccountRepository>();
			builder.RegisterType<AccountQueuedJobRepository>().As<IAccountQueuedJobRepository>();
			builder.RegisterType<RoleRepository>().As<IRoleRepository>();
			builder.RegisterType<UserRepository>().As<IUserRepository>();
			builder.RegisterType<UserInvitationRepository>().As<IUserInvitationRepository>();

			builder.RegisterType<PlanRepository>().As<IPlanRepository>();
			builder.RegisterType<PlanUpgradeRepository>().As<IPlanUpgradeRepository>();

			builder.RegisterType<AccountUserRepository>().As<IAccountUserRepository>();

			builder.RegisterType<GitHubTeamRepository>().As<IGitHubTeamRepository>();
			builder.RegisterType<GitHubAppInstallationRepository>().As<IGitHubAppInstallationRepository>();
			builder.RegisterType<GitHubMarketplacePurchaseRepository>().As<IGitHubMarketplacePurchaseRepository>();

			builder.RegisterType<FreeEmailRepository>().As<IFreeEmailRepository>();
			builder.RegisterType<SpamEmailRepository>().As<ISpamEmailRepository>();
			builder.RegisterType<BlacklistedIPRepository>().As<IBlacklistedIPRepository>();

			builder.RegisterType<AccountRetentionPolicyRepository>().As<IAccountRetentionPolicyRepository>();
			builder.RegisterType<ProjectTagRepository>().As<IProjectTagRepository>();
			builder.RegisterType<ProjectDeployKeyRepository>().As<IProjectDeployKeyRepository>();
			builder.RegisterType<ProjectAccessRightRepository>().As<IProjectAccessRightRepository>();
			builder.RegisterType<ProjectRetentionPolicyRepository>().As<IProjectRetentionPolicyRepository>();

			builder.RegisterType<BuildRepository>().As<IBuildRepository>();
			builder.RegisterType<BuildBranchRepository>().As<IBuildBranchRepository>();
			builder.RegisterType<BuildTagRepository>().As<IBuildTagRepository>();
			builder.RegisterType<BuildPullRequestRepository>().As<IBuildPullRequestRepository>();

			builder.RegisterType<BuildConfigurationRepository>().As<IBuildConfigurationRepository>();

			builder.RegisterType<BuildJobRepository>().As<IBuildJobRepository>();
			builder.RegisterType<BuildJobPerformanceCounterRepository>().As<IBuildJobPerformanceCounterRepository>();

			builder.RegisterType<BuildWorkerImageRepository>().As<IBuildWorkerImageRepository>();

			builder.RegisterType<DeploymentSettingsRepository>().As<IDeploymentSettingsRepository>();
			builder.RegisterType<DeploymentJobRepository>().As<IDeploymentJobRepository>();
			builder.RegisterType<DeploymentEnvironmentTagRepository>().As<IDeploymentEnvironmentTagRepository>();
			builder.RegisterType<DeploymentEnvironmentAccessRightRepository>().As<IDeploymentEnvironmentAccessRightRepository>();
			builder.RegisterType<DeploymentEnvironmentProjectRepository>().As<IDeploymentEnvironmentProjectRepository>();
			builder.RegisterType<DeploymentEnvironmentSettingsRepository>().As<IDeploymentEnvironmentSettingsRepository>();

			builder.RegisterType<SystemSettingRepository>().As<ISystemSettingRepository>();

			builder.RegisterType<NewsletterRepository>().As<INewsletterRepository>();

			builder.RegisterType<EventLogRepository>().As<IEventLogRepository>();

			builder.RegisterType<QueueMessageRepository>().As<IQueueMessageRepository>();

			builder.RegisterType<ScheduleRepository>().As<IScheduleRepository>();

			builder.RegisterType<NuGetFeedRepository>().As<INuGetFeedRepository>();
			builder.RegisterType<NuGetPackageRepository>().As<INuGetPackageRepository>();
			builder.RegisterType<NuGetFeedPackageRepository>().As<INuGetFeedPackageRepository>();

			builder.RegisterType<ArtifactStorageRepository>().As<IArtifactStorageRepository>();
			builder.RegisterType<ArtifactStorageSettingsRepository>().As<IArtifactStorageSettingsRepository>();

			builder.RegisterType<BuildCacheRepository>().As<IBuildCacheRepository>();
			builder.RegisterType<BuildCacheSettingsRepository>().As<IBuildCacheSettingsRepository>();

			builder.RegisterType<BuildCloudRepository>().As<IBuildCloudRepository>();
			builder.RegisterType<BuildCloudJobRepository>().As<IBuildCloudJobRepository>();
			builder.RegisterType<BuildCloudGroupRepository>().As<IBuildCloudGroupRepository>();
			builder.RegisterType<BuildCloudSettingsRepository>().As<IBuildCloudSettingsRepository>();

		}
	}
}
