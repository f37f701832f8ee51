/*
 * Declares one repository per entity over the generic RepositoryBase, each only forwarding the
 * database factory, so every entity gets the base's shared operations under its own interface.
 * BuildCloudJobRepository is the only class with a member of its own: its Save updates the entity
 * and saves the context at once instead of waiting for a later commit.
 */
using Landedex.Entities;

namespace Landedex.Repositories
{
    // The entity repositories the data access module registers, each the generic base.
    public class AccountRepository : RepositoryBase<Account>, IAccountRepository { public AccountRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class AccountQueuedJobRepository : RepositoryBase<AccountQueuedJob>, IAccountQueuedJobRepository { public AccountQueuedJobRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class RoleRepository : RepositoryBase<Role>, IRoleRepository { public RoleRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class UserRepository : RepositoryBase<User>, IUserRepository { public UserRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class UserInvitationRepository : RepositoryBase<UserInvitation>, IUserInvitationRepository { public UserInvitationRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class PlanRepository : RepositoryBase<Plan>, IPlanRepository { public PlanRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class PlanUpgradeRepository : RepositoryBase<PlanUpgrade>, IPlanUpgradeRepository { public PlanUpgradeRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class AccountUserRepository : RepositoryBase<AccountUser>, IAccountUserRepository { public AccountUserRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class GitHubTeamRepository : RepositoryBase<GitHubTeam>, IGitHubTeamRepository { public GitHubTeamRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class GitHubAppInstallationRepository : RepositoryBase<GitHubAppInstallation>, IGitHubAppInstallationRepository { public GitHubAppInstallationRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class GitHubMarketplacePurchaseRepository : RepositoryBase<GitHubMarketplacePurchase>, IGitHubMarketplacePurchaseRepository { public GitHubMarketplacePurchaseRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class FreeEmailRepository : RepositoryBase<FreeEmail>, IFreeEmailRepository { public FreeEmailRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class SpamEmailRepository : RepositoryBase<SpamEmail>, ISpamEmailRepository { public SpamEmailRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class BlacklistedIPRepository : RepositoryBase<BlacklistedIP>, IBlacklistedIPRepository { public BlacklistedIPRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class AccountRetentionPolicyRepository : RepositoryBase<AccountRetentionPolicy>, IAccountRetentionPolicyRepository { public AccountRetentionPolicyRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    /// <summary>
    /// Tag names stored here feed the Tags list and the exact filterByTag match in
    /// ProjectRepositoryBase.GetProjectsPaged.
    /// </summary>
    public class ProjectTagRepository : RepositoryBase<ProjectTag>, IProjectTagRepository { public ProjectTagRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class ProjectDeployKeyRepository : RepositoryBase<ProjectDeployKey>, IProjectDeployKeyRepository { public ProjectDeployKeyRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    /// <summary>
    /// Its rows with RightName "View" decide which projects the Visible query returns for a role.
    /// An Allowed row admits a project under denyAll, and a row that is not Allowed hides it
    /// otherwise.
    /// </summary>
    public class ProjectAccessRightRepository : RepositoryBase<ProjectAccessRight>, IProjectAccessRightRepository { public ProjectAccessRightRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class ProjectRetentionPolicyRepository : RepositoryBase<ProjectRetentionPolicy>, IProjectRetentionPolicyRepository { public ProjectRetentionPolicyRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    /// <summary>
    /// GetProjectsPaged lists only projects whose CurrentBuildId is set, and
    /// ProjectRepositoryBase.ToModels copies that Build into the project model.
    /// </summary>
    public class BuildRepository : RepositoryBase<Build>, IBuildRepository { public BuildRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class BuildBranchRepository : RepositoryBase<BuildBranch>, IBuildBranchRepository { public BuildBranchRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class BuildTagRepository : RepositoryBase<BuildTag>, IBuildTagRepository { public BuildTagRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class BuildPullRequestRepository : RepositoryBase<BuildPullRequest>, IBuildPullRequestRepository { public BuildPullRequestRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class BuildConfigurationRepository : RepositoryBase<BuildConfiguration>, IBuildConfigurationRepository { public BuildConfigurationRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    /// <summary>
    /// A build job's ArtifactsStoragePath and ArtifactStorageId are what PurgeDeletedArtifacts
    /// reports for each artifact, so an artifact's files are located through its job.
    /// </summary>
    public class BuildJobRepository : RepositoryBase<BuildJob>, IBuildJobRepository { public BuildJobRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class BuildJobPerformanceCounterRepository : RepositoryBase<BuildJobPerformanceCounter>, IBuildJobPerformanceCounterRepository { public BuildJobPerformanceCounterRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class BuildWorkerImageRepository : RepositoryBase<BuildWorkerImage>, IBuildWorkerImageRepository { public BuildWorkerImageRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class DeploymentSettingsRepository : RepositoryBase<DeploymentSettings>, IDeploymentSettingsRepository { public DeploymentSettingsRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class DeploymentJobRepository : RepositoryBase<DeploymentJob>, IDeploymentJobRepository { public DeploymentJobRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    /// <summary>
    /// Tag names stored here feed the Tags list and the exact filterByTag match in
    /// DeploymentEnvironmentRepositoryBase.GetEnvironmentsPaged.
    /// </summary>
    public class DeploymentEnvironmentTagRepository : RepositoryBase<DeploymentEnvironmentTag>, IDeploymentEnvironmentTagRepository { public DeploymentEnvironmentTagRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    /// <summary>
    /// Rows with RightName "View" decide which environments the environment Visible query returns
    /// for a role, following the same allow and deny rule as project access rights.
    /// </summary>
    public class DeploymentEnvironmentAccessRightRepository : RepositoryBase<DeploymentEnvironmentAccessRight>, IDeploymentEnvironmentAccessRightRepository { public DeploymentEnvironmentAccessRightRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    /// <summary>
    /// The same rows are read by ProjectRepositoryBase.GetEnvironmentProjects through
    /// DataContext.DeploymentEnvironmentProjects. Changes made through this repository must be
    /// saved before that query sees them, because it reads the database.
    /// </summary>
    public class DeploymentEnvironmentProjectRepository : RepositoryBase<DeploymentEnvironmentProject>, IDeploymentEnvironmentProjectRepository { public DeploymentEnvironmentProjectRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class DeploymentEnvironmentSettingsRepository : RepositoryBase<DeploymentEnvironmentSettings>, IDeploymentEnvironmentSettingsRepository { public DeploymentEnvironmentSettingsRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class SystemSettingRepository : RepositoryBase<SystemSetting>, ISystemSettingRepository { public SystemSettingRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class NewsletterRepository : RepositoryBase<Newsletter>, INewsletterRepository { public NewsletterRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class EventLogRepository : RepositoryBase<EventLog>, IEventLogRepository { public EventLogRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class QueueMessageRepository : RepositoryBase<QueueMessage>, IQueueMessageRepository { public QueueMessageRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class ScheduleRepository : RepositoryBase<Schedule>, IScheduleRepository { public ScheduleRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    /// <summary>
    /// ProjectRepositoryBase.ToModels shows only the first of a project's feeds, in whatever order
    /// the query loads them.
    /// </summary>
    public class NuGetFeedRepository : RepositoryBase<NuGetFeed>, INuGetFeedRepository { public NuGetFeedRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class NuGetPackageRepository : RepositoryBase<NuGetPackage>, INuGetPackageRepository { public NuGetPackageRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class NuGetFeedPackageRepository : RepositoryBase<NuGetFeedPackage>, INuGetFeedPackageRepository { public NuGetFeedPackageRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class ArtifactStorageRepository : RepositoryBase<ArtifactStorage>, IArtifactStorageRepository { public ArtifactStorageRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class ArtifactStorageSettingsRepository : RepositoryBase<ArtifactStorageSettings>, IArtifactStorageSettingsRepository { public ArtifactStorageSettingsRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class BuildCacheRepository : RepositoryBase<BuildCache>, IBuildCacheRepository { public BuildCacheRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class BuildCacheSettingsRepository : RepositoryBase<BuildCacheSettings>, IBuildCacheSettingsRepository { public BuildCacheSettingsRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class BuildCloudRepository : RepositoryBase<BuildCloud>, IBuildCloudRepository { public BuildCloudRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class BuildCloudJobRepository : RepositoryBase<BuildCloudJob>, IBuildCloudJobRepository
    {
        public BuildCloudJobRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { }

        /// <summary>
        /// Saves the context at once rather than at the unit of work's Commit, so that a message
        /// handled next already finds the change.
        /// </summary>
        public void Save(BuildCloudJob entity)
        {
            // Update hands the entity to the base before the save, so SaveChanges writes the
            // change together with anything else pending.
            Update(entity);
            // SaveChanges writes every pending change the context tracks, not only this entity's.
            // Anything else staged on the same context is committed here too.
            DataContext.SaveChanges();
        }
    }
    public class BuildCloudGroupRepository : RepositoryBase<BuildCloudGroup>, IBuildCloudGroupRepository { public BuildCloudGroupRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class BuildCloudSettingsRepository : RepositoryBase<BuildCloudSettings>, IBuildCloudSettingsRepository { public BuildCloudSettingsRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
}
