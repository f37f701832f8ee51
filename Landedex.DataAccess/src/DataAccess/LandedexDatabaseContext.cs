/*
 * Maps the program's entities to database tables with Entity Framework Core. Each DbSet exposes
 * one entity set for queries and change tracking, and OnModelCreating adds the model details
 * conventions cannot infer: composite primary keys, unique and lookup indexes, extra relationship
 * wiring and restricted deletes. EF Core runs OnModelCreating when it first builds the model for
 * this context type and reuses that model afterwards, so edits there change the schema the context
 * expects, not just one instance.
 */
#region Usings

using Landedex.Entities;
using Microsoft.EntityFrameworkCore;

#endregion

namespace Landedex.DataAccess
{
    public class LandedexDatabaseContext : DbContext
    {
        #region Constructors and Destructors

        /// <summary>
        /// The provider and connection come entirely from the injected options passed to the base
        /// class; the context does not override OnConfiguring, so the caller must supply a
        /// configured provider.
        /// </summary>
        public LandedexDatabaseContext(DbContextOptions<LandedexDatabaseContext> options) : base(options)
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Rows here are identified by the PartitionKey and RowKey pair configured at the end of
        /// OnModelCreating, not by a single id column.
        /// </summary>
        public DbSet<EventLog> EventLog { get; set; }

        // Accounts
        public DbSet<Account> Accounts { get; set; }
        public DbSet<AccountQueuedJob> AccountQueuedJobs { get; set; }
        /// <summary>
        /// User.Email has a unique index, so saving a second user with an existing email fails at
        /// SaveChanges.
        /// </summary>
        public DbSet<User> Users { get; set; }
        public DbSet<UserInvitation> UserInvitations { get; set; }
        /// <summary>
        /// Role names are unique per account. Several relations below point at Role with Restrict,
        /// so a role still referenced by members, invitations, teams or access rights cannot be
        /// deleted until those rows are removed.
        /// </summary>
        public DbSet<Role> Roles { get; set; }

        // Plans
        public DbSet<Plan> Plans { get; set; }
        /// <summary>
        /// Keyed by the pair (PlanId, UpgradePlanId), so each plan can list a given upgrade target
        /// at most once.
        /// </summary>
        public DbSet<PlanUpgrade> PlanUpgrades { get; set; }

        // Account/User
        public DbSet<AccountUser> AccountUsers { get; set; }

        // Integrations
        public DbSet<GitHubTeam> GitHubTeams { get; set; }
        public DbSet<GitHubAppInstallation> GitHubAppInstallations { get; set; }
        public DbSet<GitHubMarketplacePurchase> GitHubMarketplacePurchases { get; set; }

        // Filters
        public DbSet<FreeEmail> FreeEmails { get; set; }
        public DbSet<SpamEmail> SpamEmails { get; set; }
        /// <summary>
        /// These filter lists get no extra keys or indexes in OnModelCreating and rely on EF Core
        /// conventions alone.
        /// </summary>
        public DbSet<BlacklistedIP> BlacklistedIPs { get; set; }
        
        // Policies
        public DbSet<AccountRetentionPolicy> AccountRetentionPolicies { get; set; }

        // Jobs
        public DbSet<ServerActivation> ServerActivations { get; set; }

        // Projects
        public DbSet<Project> Projects { get; set; }
        public DbSet<ProjectAccessRight> ProjectAccessRights { get; set; }
        public DbSet<ProjectDeployKey> ProjectDeployKeys { get; set; }
        public DbSet<ProjectTag> ProjectTags { get; set; }

        // Builds
        public DbSet<Build> Builds { get; set; }
        public DbSet<BuildBranch> BuildBranches { get; set; }
        public DbSet<BuildTag> BuildTags { get; set; }
        public DbSet<BuildPullRequest> BuildPullRequests { get; set; }
        public DbSet<BuildMessage> BuildMessages { get; set; }
        public DbSet<BuildJobCompilationMessage> BuildJobCompilationMessages { get; set; }
        public DbSet<BuildJobTest> BuildJobTests { get; set; }
        public DbSet<BuildConfiguration> BuildConfigurations { get; set; }
        public DbSet<Artifact> Artifacts { get; set; }

        // Jobs
        public DbSet<Job> Jobs { get; set; }
        public DbSet<JobMessage> JobMessages { get; set; }
        public DbSet<BuildJob> BuildJobs { get; set; }
        public DbSet<BuildJobPerformanceCounter> BuildJobPerformanceCounters { get; set; }
        public DbSet<DeploymentJob> DeploymentJobs { get; set; }
        public DbSet<DeploymentMessage> DeploymentMessages { get; set; }

        // Worker Images
        public DbSet<BuildWorkerImage> BuildWorkerImages { get; set; }

        // Deployment Environments
        public DbSet<DeploymentEnvironment> DeploymentEnvironments { get; set; }
        public DbSet<DeploymentEnvironmentSettings> DeploymentEnvironmentSettings { get; set; }
        public DbSet<DeploymentEnvironmentProject> DeploymentEnvironmentProjects { get; set; }
        public DbSet<DeploymentEnvironmentTag> DeploymentEnvironmentTags { get; set; }
        public DbSet<DeploymentEnvironmentAccessRight> DeploymentEnvironmentAccessRights { get; set; }

        // Deployments
        public DbSet<Deployment> Deployments { get; set; }
        public DbSet<DeploymentSettings> DeploymentSettings { get; set; }

        // Schedulers
        public DbSet<Schedule> Schedules { get; set; }

        // Settings
        public DbSet<SystemSetting> SystemSettings { get; set; }
        public DbSet<ProjectRetentionPolicy> ProjectRetentionPolicies { get; set; }

        // NuGet Feeds
        public DbSet<NuGetFeed> NuGetFeeds { get; set; }
        public DbSet<NuGetPackage> NuGetPackages { get; set; }
        public DbSet<NuGetFeedPackage> NuGetFeedPackages { get; set; }

        // Artifacts Storage
        public DbSet<ArtifactStorage> ArtifactStorages { get; set; }
        public DbSet<ArtifactStorageSettings> ArtifactStorageSettings { get; set; }

        // Cache Storage
        public DbSet<BuildCache> BuildCaches { get; set; }
        public DbSet<BuildCacheSettings> BuildCacheSettings { get; set; }

        // Build Clouds
        public DbSet<BuildCloud> BuildClouds { get; set; }
        public DbSet<BuildCloudSettings> BuildCloudSettings { get; set; }
        public DbSet<BuildCloudGroup> BuildCloudGroups { get; set; }

        // Current Build Cloud jobs for organization
        public DbSet<BuildCloudJob> BuildCloudJobs { get; set; }

        // Build Environments
        public DbSet<BuildEnvironment> BuildEnvironments { get; set; }

        // Newsletters
        public DbSet<Newsletter> Newsletters { get; set; }

        // Queue Messages
        public DbSet<QueueMessage> QueueMessages { get; set; }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Each call adds to the model that conventions already built. HasKey replaces the
        /// conventional key with a composite one, and OnDelete(Restrict) turns off cascading
        /// deletes on that relationship.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // System Settings
            modelBuilder.Entity<SystemSetting>().HasKey(e => new {e.Name, e.Type});

            // Roles
            modelBuilder.Entity<Role>().HasIndex(e => new {e.AccountId, e.Name}).IsUnique();

            // Accounts
            modelBuilder.Entity<Account>().HasIndex(e => e.Name).IsUnique();
            // Declared explicitly as non-unique, so any number of accounts may share the same
            // default worker image.
            modelBuilder.Entity<Account>().HasIndex(e => e.DefaultBuildWorkerImageId).IsUnique(false);

            // Accounts/Users

            modelBuilder.Entity<AccountUser>().HasKey(e => new {e.AccountId, e.UserId});

            // Deleting a Role that still has AccountUser rows is rejected instead of cascading to
            // the memberships; Role.Members is the inverse collection.
            modelBuilder.Entity<AccountUser>().HasOne(e => e.Role)
                .WithMany(r => r.Members).OnDelete(DeleteBehavior.Restrict);

            // User Invitations
            modelBuilder.Entity<UserInvitation>().HasOne(e => e.Role)
                .WithMany().OnDelete(DeleteBehavior.Restrict);

            // Queued Jobs
            modelBuilder.Entity<AccountQueuedJob>().HasOne(e => e.Build)
                .WithMany().OnDelete(DeleteBehavior.Restrict);

            // Like Build above and Project below, a restricted link: a queued job row must be
            // removed before its build, build job or project can be deleted.
            modelBuilder.Entity<AccountQueuedJob>().HasOne(e => e.BuildJob)
                .WithMany().OnDelete(DeleteBehavior.Restrict);

            modelBuilder.Entity<AccountQueuedJob>().HasOne(e => e.Project)
                .WithMany().OnDelete(DeleteBehavior.Restrict);

            // Plan Upgrades
            modelBuilder.Entity<PlanUpgrade>()
                .HasKey(e => new {e.PlanId, e.UpgradePlanId});

            // WithMany() with no argument gives Plan no collection for rows where it is the
            // upgrade target. Only this side is restricted; the PlanId side keeps EF Core's
            // default delete behavior.
            modelBuilder.Entity<PlanUpgrade>()
                .HasOne(pu => pu.UpgradePlan)
                .WithMany()
                .OnDelete(DeleteBehavior.Restrict);

            // Integrations
            modelBuilder.Entity<GitHubAppInstallation>().HasIndex(e => e.InstallationId);
            // Plain lookup indexes without IsUnique, so duplicate installation ids, target names
            // or team ids are allowed.
            modelBuilder.Entity<GitHubAppInstallation>().HasIndex(e => e.TargetName);
            modelBuilder.Entity<GitHubTeam>().HasIndex(e => e.TeamId);
            modelBuilder.Entity<GitHubTeam>()
                .HasOne(e => e.Role)
                .WithMany().OnDelete(DeleteBehavior.Restrict);

            // Users
            modelBuilder.Entity<User>().HasIndex(e => e.Email).IsUnique();

            // Artifacts
            modelBuilder.Entity<Artifact>().HasIndex(e => e.Created);
            modelBuilder.Entity<Artifact>().HasIndex(e => e.IsDeleted);
            modelBuilder.Entity<Artifact>().HasIndex(e => e.IsProcessedDeleted);
            // A build job cannot hold two artifacts with the same file name. For example, a second
            // "app.zip" row for job 7 raises a DbUpdateException when saved.
            modelBuilder.Entity<Artifact>().HasIndex(e => new {e.BuildJobId, e.FileName}).IsUnique();

            // Builds
            modelBuilder.Entity<Build>().HasIndex(e => new {e.ProjectId, e.Version}).IsUnique();
            // Build, Deployment, DeploymentEnvironment, Project and Artifact each index an
            // IsDeleted flag so queries that filter on it avoid full scans.
            modelBuilder.Entity<Build>().HasIndex(e => e.IsDeleted);
            // An anonymous type with a single member produces the same one-column index as e =>
            // e.Name.
            modelBuilder.Entity<BuildBranch>().HasIndex(e => new {e.Name});
            modelBuilder.Entity<BuildTag>().HasIndex(e => new {e.Name});
            modelBuilder.Entity<BuildPullRequest>().HasIndex(e => new {e.Id});

            // Deployments
            modelBuilder.Entity<Deployment>().HasIndex(e => e.IsDeleted);

            // Deployment Environments
            modelBuilder.Entity<DeploymentEnvironment>().HasIndex(e => new {e.AccountId, e.Name}).IsUnique();
            // Not unique, so the database does not stop two environments from sharing an access
            // key.
            modelBuilder.Entity<DeploymentEnvironment>().HasIndex(e => e.EnvironmentAccessKey);
            modelBuilder.Entity<DeploymentEnvironment>().HasIndex(e => e.IsDeleted);
            modelBuilder.Entity<DeploymentEnvironmentTag>().HasIndex(e => e.Name);

            // DeploymentEnvironment/Project
            modelBuilder.Entity<DeploymentEnvironmentProject>()
                .HasKey(e => new {e.DeploymentEnvironmentId, e.ProjectId});

            // Deleting a project is rejected while it is still linked to an environment;
            // Project.Environments is the inverse collection.
            modelBuilder.Entity<DeploymentEnvironmentProject>().HasOne(e => e.Project)
                .WithMany(r => r.Environments)
                .OnDelete(DeleteBehavior.Restrict);

            // DeploymentEnvironment/AccessRight
            modelBuilder.Entity<DeploymentEnvironmentAccessRight>()
                .HasKey(e => new {e.DeploymentEnvironmentId, e.RoleId, e.RightName});

            // RightName is part of the key, so a role holds one row per right. For example, role 3
            // on environment 5 can have both "Read" and "Write", but not two "Read" rows.
            modelBuilder.Entity<DeploymentEnvironmentAccessRight>().HasOne(e => e.Role)
                .WithMany().OnDelete(DeleteBehavior.Restrict);

            // NuGet Feeds
            modelBuilder.Entity<NuGetFeed>().HasIndex(e => e.FeedId).IsUnique();
            // A multi-column index serves queries that filter on its leading columns, so lookups
            // by Id alone, or by Id and Version, can use it.
            modelBuilder.Entity<NuGetPackage>().HasIndex(e => new
            {
                e.Id,
                e.Version,
                e.VersionNumber,
                e.IsPrerelease,
                e.IsAbsoluteLatestVersion,
                e.IsLatestVersion
            });
            // The composite key lets a package appear in many feeds but at most once in each feed.
            modelBuilder.Entity<NuGetFeedPackage>().HasKey(e => new {e.NuGetFeedId, e.NuGetPackageId});

            // Projects
            modelBuilder.Entity<Project>().HasIndex(e => e.Name);
            // Slugs are unique only within an account, so two accounts may each own a project with
            // the same slug.
            modelBuilder.Entity<Project>().HasIndex(e => new {e.AccountId, e.Slug}).IsUnique();
            modelBuilder.Entity<Project>().HasIndex(e => e.IsDeleted);
            modelBuilder.Entity<Project>().HasIndex(e => e.RepositoryName);
            modelBuilder.Entity<Project>().HasIndex(e => e.RepositoryScm);
            modelBuilder.Entity<Project>().HasIndex(e => e.RepositoryType);
            modelBuilder.Entity<Project>().HasIndex(e => e.StatusBadgeId);
            modelBuilder.Entity<Project>().HasIndex(e => e.WebhookId);
            // Ties Build.Project to Project.Builds through ProjectId. No OnDelete is given, so the
            // default for this required or optional relationship applies.
            modelBuilder.Entity<Build>().HasOne(b => b.Project).WithMany(p => p.Builds)
                .HasForeignKey(b => b.ProjectId);

            // One-to-one: the generic HasForeignKey puts the dependent side on
            // BuildJobPerformanceCounter, whose JobId refers to the build job.
            modelBuilder.Entity<BuildJob>().HasOne(bj => bj.PerformanceCounters).WithOne(bjpc => bjpc.BuildJob)
                .HasForeignKey<BuildJobPerformanceCounter>(bjpc => bjpc.JobId);

            modelBuilder.Entity<ProjectTag>().HasIndex(e => e.Name);

            // Same shape as environment access rights: one row per project, role and right name.
            modelBuilder.Entity<ProjectAccessRight>()
                .HasKey(e => new {e.ProjectId, e.RoleId, e.RightName});

            // A role with project rights cannot be deleted until those rights are removed.
            modelBuilder.Entity<ProjectAccessRight>().HasOne(e => e.Role)
                .WithMany().OnDelete(DeleteBehavior.Restrict);

            // Schedulers
            modelBuilder.Entity<Schedule>().HasIndex(e => new {e.AccountId, e.Name}).IsUnique();
            
            // Storages
            modelBuilder.Entity<ArtifactStorage>().HasIndex(e => new {e.AccountId, e.Name}).IsUnique();
            
            // Caches
            modelBuilder.Entity<BuildCache>().HasIndex(e => new { e.AccountId, e.Name }).IsUnique();

            // Build Clouds
            modelBuilder.Entity<BuildCloud>().HasIndex(e => new {e.AccountId, e.Name}).IsUnique();

            // Build Environments
            modelBuilder.Entity<BuildEnvironment>().HasIndex(e => new {e.AccountId, e.Name}).IsUnique();

            // Build Cloud Jobs
            modelBuilder.Entity<BuildCloudJob>()
                .HasKey(e => new {e.WorkerId, e.BuildCloudId, e.JobId});

            // The table is keyed by (WorkerId, BuildCloudId, JobId); BuildCloud.BuildJobs lists
            // these rows, and a cloud that still has any cannot be deleted.
            modelBuilder.Entity<BuildCloudJob>().HasOne(e => e.BuildCloud)
                .WithMany(r => r.BuildJobs)
                .OnDelete(DeleteBehavior.Restrict);

            // Build, BuildJob and Project each get a restricted link with no inverse collection,
            // so none of them can be deleted while a cloud job still references it.
            modelBuilder.Entity<BuildCloudJob>().HasOne(e => e.Build)
                .WithMany().OnDelete(DeleteBehavior.Restrict);

            modelBuilder.Entity<BuildCloudJob>().HasOne(e => e.BuildJob)
                .WithMany().OnDelete(DeleteBehavior.Restrict);

            modelBuilder.Entity<BuildCloudJob>().HasOne(e => e.Project)
                .WithMany().OnDelete(DeleteBehavior.Restrict);
            
            // Build Cloud Groups
            modelBuilder.Entity<BuildCloudGroup>().HasIndex(e => new {e.Name});

            // EventLog
            modelBuilder.Entity<EventLog>().HasKey(e => new { e.PartitionKey, e.RowKey });
        }

        #endregion
    }
}
