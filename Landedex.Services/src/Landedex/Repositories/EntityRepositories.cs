using Landedex.Entities;

namespace Landedex.Repositories
{
    // The entity repositories the data access module registers, each on the generic base.
    public interface IAccountRepository : IRepositoryBase<Account> { }
    /// <summary>
    /// These interfaces add nothing to IRepositoryBase. Each one exists so that a constructor can
    /// ask for one entity's repository by type, as ExecuteRetentionPolicy asks for IBuildRepository
    /// and ExpiringTrialAccounts for IAccountRepository.
    /// </summary>
    public interface IAccountQueuedJobRepository : IRepositoryBase<AccountQueuedJob> { }
    public interface IRoleRepository : IRepositoryBase<Role> { }
    public interface IUserRepository : IRepositoryBase<User> { }
    public interface IUserInvitationRepository : IRepositoryBase<UserInvitation> { }
    public interface IPlanRepository : IRepositoryBase<Plan> { }
    public interface IPlanUpgradeRepository : IRepositoryBase<PlanUpgrade> { }
    public interface IAccountUserRepository : IRepositoryBase<AccountUser> { }
    public interface IGitHubTeamRepository : IRepositoryBase<GitHubTeam> { }
    public interface IGitHubAppInstallationRepository : IRepositoryBase<GitHubAppInstallation> { }
    public interface IGitHubMarketplacePurchaseRepository : IRepositoryBase<GitHubMarketplacePurchase> { }
    public interface IFreeEmailRepository : IRepositoryBase<FreeEmail> { }
    public interface ISpamEmailRepository : IRepositoryBase<SpamEmail> { }
    public interface IBlacklistedIPRepository : IRepositoryBase<BlacklistedIP> { }
    /// <summary>
    /// ExecuteRetentionPolicy reads this table whole with GetAll on every run, as it does the
    /// project policies.
    /// </summary>
    public interface IAccountRetentionPolicyRepository : IRepositoryBase<AccountRetentionPolicy> { }
    public interface IProjectTagRepository : IRepositoryBase<ProjectTag> { }
    public interface IProjectDeployKeyRepository : IRepositoryBase<ProjectDeployKey> { }
    public interface IProjectAccessRightRepository : IRepositoryBase<ProjectAccessRight> { }
    public interface IProjectRetentionPolicyRepository : IRepositoryBase<ProjectRetentionPolicy> { }
    public interface IBuildRepository : IRepositoryBase<Build> { }
    public interface IBuildBranchRepository : IRepositoryBase<BuildBranch> { }
    public interface IBuildTagRepository : IRepositoryBase<BuildTag> { }
    public interface IBuildPullRequestRepository : IRepositoryBase<BuildPullRequest> { }
    public interface IBuildConfigurationRepository : IRepositoryBase<BuildConfiguration> { }
    public interface IBuildJobRepository : IRepositoryBase<BuildJob> { }
    public interface IBuildJobPerformanceCounterRepository : IRepositoryBase<BuildJobPerformanceCounter> { }
    public interface IBuildWorkerImageRepository : IRepositoryBase<BuildWorkerImage> { }
    public interface IDeploymentSettingsRepository : IRepositoryBase<DeploymentSettings> { }
    public interface IDeploymentJobRepository : IRepositoryBase<DeploymentJob> { }
    public interface IDeploymentEnvironmentTagRepository : IRepositoryBase<DeploymentEnvironmentTag> { }
    public interface IDeploymentEnvironmentAccessRightRepository : IRepositoryBase<DeploymentEnvironmentAccessRight> { }
    public interface IDeploymentEnvironmentProjectRepository : IRepositoryBase<DeploymentEnvironmentProject> { }
    public interface IDeploymentEnvironmentSettingsRepository : IRepositoryBase<DeploymentEnvironmentSettings> { }
    public interface ISystemSettingRepository : IRepositoryBase<SystemSetting> { }
    public interface INewsletterRepository : IRepositoryBase<Newsletter> { }
    public interface IEventLogRepository : IRepositoryBase<EventLog> { }
    public interface IQueueMessageRepository : IRepositoryBase<QueueMessage> { }
    public interface IScheduleRepository : IRepositoryBase<Schedule> { }
    public interface INuGetFeedRepository : IRepositoryBase<NuGetFeed> { }
    public interface INuGetPackageRepository : IRepositoryBase<NuGetPackage> { }
    /// <summary>
    /// Links a feed to a package. The retention job selects its rows by the feed's AccountId and
    /// the package's Published time.
    /// </summary>
    public interface INuGetFeedPackageRepository : IRepositoryBase<NuGetFeedPackage> { }
    public interface IArtifactStorageRepository : IRepositoryBase<ArtifactStorage> { }
    public interface IArtifactStorageSettingsRepository : IRepositoryBase<ArtifactStorageSettings> { }
    public interface IBuildCacheRepository : IRepositoryBase<BuildCache> { }
    public interface IBuildCacheSettingsRepository : IRepositoryBase<BuildCacheSettings> { }
    public interface IBuildCloudRepository : IRepositoryBase<BuildCloud> { }
    /// <summary>
    /// The only interface here that declares a member of its own, Save, on top of the base. Code
    /// that saves cloud jobs has to depend on this interface rather than on IRepositoryBase.
    /// </summary>
    public interface IBuildCloudJobRepository : IRepositoryBase<BuildCloudJob> { void Save(BuildCloudJob entity); }
    public interface IBuildCloudGroupRepository : IRepositoryBase<BuildCloudGroup> { }
    public interface IBuildCloudSettingsRepository : IRepositoryBase<BuildCloudSettings> { }
}
