using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace Landedex.DataAccess.PostgreSQL.Migrations
{
    [DbContext(typeof(PostgreSQLLandedexDatabaseContext))]
    [Migration("20190831171426_Gitea")]
    public partial class Gitea
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "3.0.0-preview7.19362.6")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            modelBuilder.Entity("Landedex.Entities.Account", b =>
                {
                    b.Property<int>("AccountId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<string>("AccountQuotas");
                    b.Property<bool>("AllowArtifactStorageOverride");
                    b.Property<bool>("AllowBuildCacheOverride");
                    b.Property<bool>("AllowBuildCloudOverride");
                    b.Property<bool>("AllowCustomBuildEnvironment");
                    b.Property<int>("ArtifactStorageSize");
                    b.Property<string>("BillingAddress");
                    b.Property<string>("BillingCity");
                    b.Property<string>("BillingCountry");
                    b.Property<string>("BillingEmail").HasColumnType("CITEXT");
                    b.Property<string>("BillingState");
                    b.Property<string>("BillingZip");
                    b.Property<string>("BitBucketAuthorizationJson");
                    b.Property<bool>("Blocked");
                    b.Property<int>("BuildCacheSize");
                    b.Property<string>("BuildCloudName");
                    b.Property<string>("BuildQuotas");
                    b.Property<int>("BuildTimeoutMinutes");
                    b.Property<DateTimeOffset?>("CancellationDate");
                    b.Property<string>("CompanyName").HasColumnType("CITEXT");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<string>("CustomerId").HasMaxLength(50);
                    b.Property<int?>("DefaultBuildWorkerImageId");
                    b.Property<int?>("DeploymentTimeoutMinutes");
                    b.Property<string>("DisabledLoginMethods");
                    b.Property<string>("EncryptionKey");
                    b.Property<string>("EnterpriseLicenseId").HasMaxLength(50);
                    b.Property<string>("FeatureFlags");
                    b.Property<string>("GitHubAuthorizationJson");
                    b.Property<string>("GitHubEnterpriseAuthorizationJson");
                    b.Property<string>("GitLabAuthorizationJson");
                    b.Property<string>("GitLabEnterpriseAuthorizationJson");
                    b.Property<string>("GiteaAuthorizationJson");
                    b.Property<bool>("IsAdmin");
                    b.Property<string>("KilnAuthorizationJson");
                    b.Property<bool>("ManualPayments");
                    b.Property<string>("Name").IsRequired().HasColumnType("CITEXT").HasMaxLength(200);
                    b.Property<string>("Notes");
                    b.Property<DateTimeOffset?>("PlanEnd");
                    b.Property<string>("PlanId").HasMaxLength(128);
                    b.Property<DateTimeOffset>("PlanStart");
                    b.Property<string>("PlanStatus");
                    b.Property<string>("RegistrationIPAddress");
                    b.Property<bool>("RequireTwoFactorAuth");
                    b.Property<bool>("ScheduledBuildsAllowed");
                    b.Property<string>("StashAuthorizationJson");
                    b.Property<string>("TimeZoneId");
                    b.Property<bool>("Unpaid");
                    b.Property<bool>("Unverified");
                    b.Property<DateTimeOffset?>("Updated");
                    b.Property<string>("VatNumber");
                    b.Property<string>("VsoAuthorizationJson");
                    b.Property<string>("WebhookId").HasMaxLength(50);
                    b.Property<string>("WorkerConfig");
                    b.HasKey("AccountId");
                    b.HasIndex("CustomerId").IsUnique().HasFilter("\"CustomerId\" IS NOT NULL");
                    b.HasIndex("DefaultBuildWorkerImageId");
                    b.HasIndex("EnterpriseLicenseId").IsUnique().HasFilter("\"EnterpriseLicenseId\" IS NOT NULL");
                    b.HasIndex("Name").IsUnique();
                    b.HasIndex("PlanId");
                    b.HasIndex("WebhookId").IsUnique().HasFilter("\"WebhookId\" IS NOT NULL");
                    b.ToTable("Accounts");
                });

            modelBuilder.Entity("Landedex.Entities.AccountQueuedJob", b =>
                {
                    b.Property<string>("JobId").HasMaxLength(128);
                    b.Property<int>("AccountId");
                    b.Property<string>("ArtifactStorageOverride");
                    b.Property<string>("BackupCloudOverride");
                    b.Property<int>("BuildId");
                    b.Property<int?>("BuildPriority");
                    b.Property<string>("CacheOverride");
                    b.Property<string>("CloudOverride");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<string>("ImageOverride");
                    b.Property<int?>("MaxJobsPerGroup");
                    b.Property<int?>("MaxJobsPerProject");
                    b.Property<int>("ProjectId");
                    b.HasKey("JobId");
                    b.HasIndex("AccountId");
                    b.HasIndex("BuildId");
                    b.HasIndex("ProjectId");
                    b.ToTable("AccountQueuedJobs");
                });

            modelBuilder.Entity("Landedex.Entities.AccountRetentionPolicy", b =>
                {
                    b.Property<int>("AccountId");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<int>("DeleteBuildsOlderThanDays");
                    b.Property<int?>("DeleteNuGetPackagesOlderThanDays");
                    b.Property<string>("ExceptBranchBuilds");
                    b.Property<string>("ExceptBuildsWithMessage");
                    b.Property<bool>("ExceptBuildsWithNugetPackages");
                    b.Property<bool>("ExceptDeployedBuilds");
                    b.Property<string>("ExceptNuGetPackageIds");
                    b.Property<string>("ExceptTagBuilds");
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("AccountId");
                    b.ToTable("AccountRetentionPolicies");
                });

            modelBuilder.Entity("Landedex.Entities.AccountUser", b =>
                {
                    b.Property<int>("AccountId");
                    b.Property<int>("UserId");
                    b.Property<string>("ApiToken").HasMaxLength(200);
                    b.Property<DateTimeOffset?>("ApiTokenGenerated");
                    b.Property<string>("FailedBuildNotification");
                    b.Property<string>("FailedDeploymentNotification");
                    b.Property<int?>("GitHubTeamId");
                    b.Property<bool>("IsCollaborator");
                    b.Property<bool>("IsOwner");
                    b.Property<bool>("NotifyWhenBuildStatusChangedOnly");
                    b.Property<bool>("NotifyWhenDeploymentStatusChangedOnly");
                    b.Property<int>("RoleId");
                    b.Property<string>("SuccessfulBuildNotification");
                    b.Property<string>("SuccessfulDeploymentNotification");
                    b.HasKey("AccountId", "UserId");
                    b.HasIndex("ApiToken").IsUnique().HasFilter("\"ApiToken\" IS NOT NULL");
                    b.HasIndex("GitHubTeamId");
                    b.HasIndex("RoleId");
                    b.HasIndex("UserId");
                    b.ToTable("AccountUsers");
                });

            modelBuilder.Entity("Landedex.Entities.Artifact", b =>
                {
                    b.Property<int>("ArtifactId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<string>("BuildJobId").HasMaxLength(128);
                    b.Property<DateTimeOffset>("Created");
                    b.Property<string>("FileName").HasColumnType("CITEXT").HasMaxLength(255);
                    b.Property<bool>("IsDeleted");
                    b.Property<bool>("IsProcessedDeleted");
                    b.Property<string>("Name").HasColumnType("CITEXT");
                    b.Property<long?>("Size");
                    b.Property<string>("Type");
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("ArtifactId");
                    b.HasIndex("Created");
                    b.HasIndex("IsDeleted");
                    b.HasIndex("IsProcessedDeleted");
                    b.HasIndex("BuildJobId", "FileName").IsUnique();
                    b.ToTable("Artifacts");
                });

            modelBuilder.Entity("Landedex.Entities.ArtifactStorage", b =>
                {
                    b.Property<int>("ArtifactStorageId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int>("AccountId");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<bool>("IsDeleted");
                    b.Property<string>("Name").HasColumnType("CITEXT").HasMaxLength(100);
                    b.Property<string>("StorageType").HasMaxLength(100);
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("ArtifactStorageId");
                    b.HasIndex("AccountId", "Name").IsUnique();
                    b.ToTable("ArtifactStorages");
                });

            modelBuilder.Entity("Landedex.Entities.ArtifactStorageSettings", b =>
                {
                    b.Property<int>("ArtifactStorageId");
                    b.Property<string>("SettingsJson");
                    b.HasKey("ArtifactStorageId");
                    b.ToTable("ArtifactStorageSettings");
                });

            modelBuilder.Entity("Landedex.Entities.BlacklistedIP", b =>
                {
                    b.Property<string>("Address").HasMaxLength(16);
                    b.HasKey("Address");
                    b.ToTable("BlacklistedIPs");
                });

            modelBuilder.Entity("Landedex.Entities.Build", b =>
                {
                    b.Property<int>("BuildId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<string>("AuthorEmail");
                    b.Property<string>("AuthorName");
                    b.Property<string>("AuthorUsername");
                    b.Property<string>("Branch").HasMaxLength(200);
                    b.Property<int?>("BuildBranchId");
                    b.Property<int>("BuildNumber");
                    b.Property<int?>("BuildPullRequestId");
                    b.Property<int?>("BuildTagId");
                    b.Property<string>("CommitId");
                    b.Property<DateTimeOffset>("Committed");
                    b.Property<string>("CommitterEmail");
                    b.Property<string>("CommitterName");
                    b.Property<string>("CommitterUsername");
                    b.Property<bool>("ConfigureNuGetAccountSource");
                    b.Property<bool>("ConfigureNuGetProjectSource");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<bool>("DisableNuGetPublishForOctopusPackages");
                    b.Property<bool>("DisableNuGetPublishOnPullRequests");
                    b.Property<bool>("FastFinish");
                    b.Property<DateTimeOffset?>("Finished");
                    b.Property<bool>("IsDeleted");
                    b.Property<string>("Message");
                    b.Property<int>("ProjectId");
                    b.Property<string>("PullRequestHeadBranch");
                    b.Property<string>("PullRequestHeadCommitId");
                    b.Property<string>("PullRequestHeadRepository");
                    b.Property<string>("PullRequestId").HasMaxLength(20);
                    b.Property<string>("PullRequestName");
                    b.Property<DateTimeOffset?>("Started");
                    b.Property<string>("Status").HasMaxLength(20);
                    b.Property<string>("Tag").HasMaxLength(200);
                    b.Property<DateTimeOffset?>("Updated");
                    b.Property<string>("Version").HasMaxLength(200);
                    b.HasKey("BuildId");
                    b.HasIndex("BuildBranchId");
                    b.HasIndex("BuildPullRequestId");
                    b.HasIndex("BuildTagId");
                    b.HasIndex("IsDeleted");
                    b.HasIndex("ProjectId", "Version").IsUnique();
                    b.ToTable("Builds");
                });

            modelBuilder.Entity("Landedex.Entities.BuildBranch", b =>
                {
                    b.Property<int>("BuildBranchId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<DateTimeOffset>("FirstBuilt");
                    b.Property<DateTimeOffset>("LastBuilt");
                    b.Property<string>("Name").IsRequired().HasColumnType("CITEXT").HasMaxLength(200);
                    b.Property<int>("ProjectId");
                    b.HasKey("BuildBranchId");
                    b.HasIndex("Name");
                    b.HasIndex("ProjectId");
                    b.ToTable("BuildBranches");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCache", b =>
                {
                    b.Property<int>("BuildCacheId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int>("AccountId");
                    b.Property<string>("CacheType").HasMaxLength(100);
                    b.Property<DateTimeOffset>("Created");
                    b.Property<bool>("IsDeleted");
                    b.Property<string>("Name").HasColumnType("CITEXT").HasMaxLength(100);
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("BuildCacheId");
                    b.HasIndex("AccountId", "Name").IsUnique();
                    b.ToTable("BuildCaches");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCacheSettings", b =>
                {
                    b.Property<int>("BuildCacheId");
                    b.Property<string>("SettingsJson");
                    b.HasKey("BuildCacheId");
                    b.ToTable("BuildCacheSettings");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloud", b =>
                {
                    b.Property<int>("BuildCloudId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int>("AccountId");
                    b.Property<string>("ArtifactStorageName");
                    b.Property<string>("BuildCacheName");
                    b.Property<int?>("BusyWorkers");
                    b.Property<string>("CloudType").HasMaxLength(100);
                    b.Property<DateTimeOffset>("Created");
                    b.Property<bool>("Disabled");
                    b.Property<int>("FailedStartsCount");
                    b.Property<int?>("FailureAttempts");
                    b.Property<int?>("FailureBackoffTimeSeconds");
                    b.Property<string>("GroupDistributionStrategy").HasMaxLength(50);
                    b.Property<string>("HostAuthorizationToken").HasMaxLength(100);
                    b.Property<bool>("IsDeleted");
                    b.Property<int?>("JobStartAttempts");
                    b.Property<string>("JobStartFailureFallbackCloudName");
                    b.Property<int?>("JobStartTimeoutSeconds");
                    b.Property<DateTimeOffset?>("LastFailed");
                    b.Property<DateTimeOffset?>("LastSeenOnline");
                    b.Property<string>("Name").HasColumnType("CITEXT").HasMaxLength(100);
                    b.Property<DateTimeOffset?>("PlannedShutdownTime");
                    b.Property<string>("ProvisionFallbackCloudName");
                    b.Property<DateTimeOffset?>("Updated");
                    b.Property<int>("WorkersCapacity");
                    b.HasKey("BuildCloudId");
                    b.HasIndex("AccountId", "Name").IsUnique();
                    b.ToTable("BuildClouds");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudGroup", b =>
                {
                    b.Property<int>("BuildCloudGroupId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int>("BuildCloudId");
                    b.Property<string>("Name").HasColumnType("CITEXT").HasMaxLength(30);
                    b.HasKey("BuildCloudGroupId");
                    b.HasIndex("BuildCloudId");
                    b.HasIndex("Name");
                    b.ToTable("BuildCloudGroups");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudJob", b =>
                {
                    b.Property<string>("WorkerId").HasMaxLength(40);
                    b.Property<int>("BuildCloudId");
                    b.Property<string>("JobId").HasMaxLength(128);
                    b.Property<int>("AccountId");
                    b.Property<int?>("ArtifactStorageId");
                    b.Property<int?>("BuildCacheId");
                    b.Property<int>("BuildId");
                    b.Property<int?>("BuildWorkerImageId");
                    b.Property<string>("CloudOrGroupName").HasColumnType("CITEXT");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<int>("FailedStartsCount");
                    b.Property<string>("GroupName").HasColumnType("CITEXT").HasMaxLength(128);
                    b.Property<int>("ProjectId");
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("WorkerId", "BuildCloudId", "JobId");
                    b.HasIndex("AccountId");
                    b.HasIndex("ArtifactStorageId");
                    b.HasIndex("BuildCacheId");
                    b.HasIndex("BuildCloudId");
                    b.HasIndex("BuildId");
                    b.HasIndex("BuildWorkerImageId");
                    b.HasIndex("JobId");
                    b.HasIndex("ProjectId");
                    b.ToTable("BuildCloudJobs");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudSettings", b =>
                {
                    b.Property<int>("BuildCloudId");
                    b.Property<string>("SettingsJson");
                    b.HasKey("BuildCloudId");
                    b.ToTable("BuildCloudSettings");
                });

            modelBuilder.Entity("Landedex.Entities.BuildConfiguration", b =>
                {
                    b.Property<int>("ProjectId");
                    b.Property<string>("ConfigurationJson");
                    b.HasKey("ProjectId");
                    b.ToTable("BuildConfigurations");
                });

            modelBuilder.Entity("Landedex.Entities.BuildJob", b =>
                {
                    b.Property<string>("JobId").HasMaxLength(128);
                    b.Property<bool>("AllowFailure");
                    b.Property<int?>("ArtifactStorageId");
                    b.Property<string>("ArtifactsStoragePath");
                    b.Property<int?>("ArtifactsTotal");
                    b.Property<int?>("BuildCacheId");
                    b.Property<int?>("BuildCloudId");
                    b.Property<int>("BuildId");
                    b.Property<int?>("BuildWorkerImageId");
                    b.Property<int?>("CompilationMessagesError");
                    b.Property<int?>("CompilationMessagesTotal");
                    b.Property<int?>("CompilationMessagesWarning");
                    b.Property<int?>("TestsFailed");
                    b.Property<int?>("TestsPassed");
                    b.Property<int?>("TestsTotal");
                    b.HasKey("JobId");
                    b.HasIndex("BuildId");
                    b.HasIndex("BuildWorkerImageId");
                    b.ToTable("BuildJobs");
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobCompilationMessage", b =>
                {
                    b.Property<int>("BuildJobCompilationMessageId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<string>("BuildJobId").HasMaxLength(128);
                    b.Property<string>("Category");
                    b.Property<int?>("Column");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<string>("Details");
                    b.Property<string>("FileName");
                    b.Property<int?>("Line");
                    b.Property<string>("Message");
                    b.Property<string>("ProjectFileName");
                    b.Property<string>("ProjectName");
                    b.HasKey("BuildJobCompilationMessageId");
                    b.HasIndex("BuildJobId");
                    b.ToTable("BuildJobCompilationMessages");
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobPerformanceCounter", b =>
                {
                    b.Property<string>("JobId").HasMaxLength(128);
                    b.Property<int>("CpuGuestRuntimeAvg");
                    b.Property<int>("DiskReadBytesSecAvg");
                    b.Property<int>("DiskReadBytesSecMax");
                    b.Property<long>("DiskReadBytesTotal");
                    b.Property<int>("DiskReadIopsAvg");
                    b.Property<int>("DiskReadIopsMax");
                    b.Property<long>("DiskSizeBytesTotal");
                    b.Property<int>("DiskWriteBytesSecAvg");
                    b.Property<int>("DiskWriteBytesSecMax");
                    b.Property<long>("DiskWriteBytesTotal");
                    b.Property<int>("DiskWriteIopsAvg");
                    b.Property<int>("DiskWriteIopsMax");
                    b.Property<int>("MemoryGuestVisibleMbytesAvg");
                    b.Property<int>("MemoryGuestVisibleMbytesMax");
                    b.Property<int>("MemoryPressureAvg");
                    b.Property<int>("MemoryPressureMax");
                    b.Property<int>("NetworkReceivedBytesSecAvg");
                    b.Property<int>("NetworkReceivedBytesSecMax");
                    b.Property<long>("NetworkReceivedBytesTotal");
                    b.Property<int>("NetworkSentBytesSecAvg");
                    b.Property<int>("NetworkSentBytesSecMax");
                    b.Property<long>("NetworkSentBytesTotal");
                    b.HasKey("JobId");
                    b.ToTable("BuildJobPerformanceCounters");
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobTest", b =>
                {
                    b.Property<int>("BuildJobTestId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<string>("BuildJobId").HasMaxLength(128);
                    b.Property<DateTimeOffset>("Created");
                    b.Property<long?>("Duration");
                    b.Property<string>("ErrorMessage");
                    b.Property<string>("ErrorStackTrace");
                    b.Property<string>("FileName");
                    b.Property<string>("Framework");
                    b.Property<string>("Name");
                    b.Property<string>("Outcome");
                    b.Property<string>("StdErr");
                    b.Property<string>("StdOut");
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("BuildJobTestId");
                    b.HasIndex("BuildJobId");
                    b.ToTable("BuildJobTests");
                });

            modelBuilder.Entity("Landedex.Entities.BuildMessage", b =>
                {
                    b.Property<int>("BuildMessageId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int>("BuildId");
                    b.Property<string>("Category");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<string>("Details");
                    b.Property<string>("Message");
                    b.HasKey("BuildMessageId");
                    b.HasIndex("BuildId");
                    b.ToTable("BuildMessages");
                });

            modelBuilder.Entity("Landedex.Entities.BuildPullRequest", b =>
                {
                    b.Property<int>("BuildPullRequestId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<DateTimeOffset>("FirstBuilt");
                    b.Property<string>("Id").IsRequired().HasColumnType("CITEXT").HasMaxLength(20);
                    b.Property<DateTimeOffset>("LastBuilt");
                    b.Property<int>("ProjectId");
                    b.Property<string>("Title").HasColumnType("CITEXT").HasMaxLength(200);
                    b.HasKey("BuildPullRequestId");
                    b.HasIndex("Id");
                    b.HasIndex("ProjectId");
                    b.ToTable("BuildPullRequests");
                });

            modelBuilder.Entity("Landedex.Entities.BuildTag", b =>
                {
                    b.Property<int>("BuildTagId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<DateTimeOffset>("FirstBuilt");
                    b.Property<DateTimeOffset>("LastBuilt");
                    b.Property<string>("Name").IsRequired().HasColumnType("CITEXT").HasMaxLength(200);
                    b.Property<int>("ProjectId");
                    b.HasKey("BuildTagId");
                    b.HasIndex("Name");
                    b.HasIndex("ProjectId");
                    b.ToTable("BuildTags");
                });

            modelBuilder.Entity("Landedex.Entities.BuildWorkerImage", b =>
                {
                    b.Property<int>("BuildWorkerImageId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int?>("AccountId");
                    b.Property<string>("BuildCloudName");
                    b.Property<DateTimeOffset?>("Created");
                    b.Property<int>("DisplayOrder");
                    b.Property<bool>("IsDeleted");
                    b.Property<string>("Name").HasColumnType("CITEXT").HasMaxLength(50);
                    b.Property<string>("OsType");
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("BuildWorkerImageId");
                    b.HasIndex("AccountId");
                    b.ToTable("BuildWorkerImages");
                });

            modelBuilder.Entity("Landedex.Entities.Deployment", b =>
                {
                    b.Property<int>("DeploymentId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<DateTimeOffset>("Created");
                    b.Property<int>("DeploymentEnvironmentId");
                    b.Property<DateTimeOffset?>("Finished");
                    b.Property<bool>("IsDeleted");
                    b.Property<string>("JobId").HasMaxLength(128);
                    b.Property<int?>("ProjectId");
                    b.Property<DateTimeOffset?>("Started");
                    b.Property<string>("Status").HasMaxLength(20);
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("DeploymentId");
                    b.HasIndex("DeploymentEnvironmentId");
                    b.HasIndex("IsDeleted");
                    b.HasIndex("JobId");
                    b.HasIndex("ProjectId");
                    b.ToTable("Deployments");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironment", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int>("AccountId");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<string>("EnvironmentAccessKey").HasMaxLength(100);
                    b.Property<bool>("IsDeleted");
                    b.Property<string>("Name").HasColumnType("CITEXT").HasMaxLength(100);
                    b.Property<int>("ProjectsMode");
                    b.Property<string>("Provider");
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("DeploymentEnvironmentId");
                    b.HasIndex("EnvironmentAccessKey");
                    b.HasIndex("IsDeleted");
                    b.HasIndex("AccountId", "Name").IsUnique();
                    b.ToTable("DeploymentEnvironments");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentAccessRight", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId");
                    b.Property<int>("RoleId");
                    b.Property<string>("RightName").HasMaxLength(30);
                    b.Property<bool>("Allowed");
                    b.HasKey("DeploymentEnvironmentId", "RoleId", "RightName");
                    b.HasIndex("RoleId");
                    b.ToTable("DeploymentEnvironmentAccessRights");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentProject", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId");
                    b.Property<int>("ProjectId");
                    b.HasKey("DeploymentEnvironmentId", "ProjectId");
                    b.HasIndex("ProjectId");
                    b.ToTable("DeploymentEnvironmentProjects");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentSettings", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId");
                    b.Property<string>("SettingsJson");
                    b.HasKey("DeploymentEnvironmentId");
                    b.ToTable("DeploymentEnvironmentSettings");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentTag", b =>
                {
                    b.Property<int>("DeploymentEnvironmentTagId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int>("DeploymentEnvironmentId");
                    b.Property<string>("Name").HasColumnType("CITEXT").HasMaxLength(30);
                    b.HasKey("DeploymentEnvironmentTagId");
                    b.HasIndex("DeploymentEnvironmentId");
                    b.HasIndex("Name");
                    b.ToTable("DeploymentEnvironmentTags");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentJob", b =>
                {
                    b.Property<string>("JobId").HasMaxLength(128);
                    b.Property<int>("DeploymentId");
                    b.HasKey("JobId");
                    b.HasIndex("DeploymentId");
                    b.ToTable("DeploymentJobs");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentMessage", b =>
                {
                    b.Property<int>("DeploymentMessageId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<string>("Category");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<int>("DeploymentId");
                    b.Property<string>("Details");
                    b.Property<string>("Message");
                    b.HasKey("DeploymentMessageId");
                    b.HasIndex("DeploymentId");
                    b.ToTable("DeploymentMessages");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentSettings", b =>
                {
                    b.Property<int>("DeploymentId");
                    b.Property<string>("SettingsJson");
                    b.HasKey("DeploymentId");
                    b.ToTable("DeploymentSettings");
                });

            modelBuilder.Entity("Landedex.Entities.EventLog", b =>
                {
                    b.Property<string>("PartitionKey").HasMaxLength(50);
                    b.Property<string>("RowKey").HasMaxLength(30);
                    b.Property<string>("Category").HasMaxLength(15);
                    b.Property<string>("Details");
                    b.Property<string>("Message");
                    b.HasKey("PartitionKey", "RowKey");
                    b.ToTable("EventLog");
                });

            modelBuilder.Entity("Landedex.Entities.FreeEmail", b =>
                {
                    b.Property<string>("Domain").HasMaxLength(100);
                    b.Property<bool>("Disposable");
                    b.Property<bool>("Sha1");
                    b.HasKey("Domain");
                    b.ToTable("FreeEmails");
                });

            modelBuilder.Entity("Landedex.Entities.GitHubAppInstallation", b =>
                {
                    b.Property<int>("GitHubAppInstallationId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int>("AccountId");
                    b.Property<string>("AvatarUrl");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<int>("InstallationId");
                    b.Property<int>("TargetId");
                    b.Property<string>("TargetName").HasColumnType("CITEXT").HasMaxLength(100);
                    b.Property<string>("TargetType");
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("GitHubAppInstallationId");
                    b.HasIndex("AccountId");
                    b.HasIndex("InstallationId");
                    b.HasIndex("TargetName");
                    b.ToTable("GitHubAppInstallations");
                });

            modelBuilder.Entity("Landedex.Entities.GitHubMarketplacePurchase", b =>
                {
                    b.Property<int>("AccountId");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<DateTimeOffset>("EffectiveDate");
                    b.Property<int>("GitHubAccountId");
                    b.Property<string>("GitHubAccountLogin");
                    b.Property<string>("GitHubAccountType");
                    b.Property<string>("GitHubBillingCycle");
                    b.Property<int>("GitHubPlanId");
                    b.Property<int>("SenderId");
                    b.Property<string>("SenderLogin");
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("AccountId");
                    b.ToTable("GitHubMarketplacePurchases");
                });

            modelBuilder.Entity("Landedex.Entities.GitHubTeam", b =>
                {
                    b.Property<int>("GitHubTeamId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int>("AccountId");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<int>("RoleId");
                    b.Property<int>("TeamId");
                    b.Property<string>("TeamName").HasColumnType("CITEXT");
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("GitHubTeamId");
                    b.HasIndex("AccountId");
                    b.HasIndex("RoleId");
                    b.HasIndex("TeamId");
                    b.ToTable("GitHubTeams");
                });

            modelBuilder.Entity("Landedex.Entities.Job", b =>
                {
                    b.Property<string>("JobId").HasMaxLength(128);
                    b.Property<bool>("AllowCancellation");
                    b.Property<string>("ConfigFileName");
                    b.Property<string>("ConsoleFileName");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<string>("DependsOnGroupNames").HasColumnType("CITEXT");
                    b.Property<bool>("DetailsInCloudStorage");
                    b.Property<DateTimeOffset?>("Finished");
                    b.Property<string>("GroupName").HasColumnType("CITEXT").HasMaxLength(128);
                    b.Property<string>("LogFileName");
                    b.Property<int?>("MessagesError");
                    b.Property<int?>("MessagesTotal");
                    b.Property<string>("Name").HasColumnType("CITEXT");
                    b.Property<DateTimeOffset?>("Started");
                    b.Property<string>("Status").HasMaxLength(20);
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("JobId");
                    b.ToTable("Jobs");
                });

            modelBuilder.Entity("Landedex.Entities.JobMessage", b =>
                {
                    b.Property<int>("JobMessageId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<string>("Category");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<string>("Details");
                    b.Property<string>("JobId").HasMaxLength(128);
                    b.Property<string>("Message");
                    b.HasKey("JobMessageId");
                    b.HasIndex("JobId");
                    b.ToTable("JobMessages");
                });

            modelBuilder.Entity("Landedex.Entities.Newsletter", b =>
                {
                    b.Property<int>("NewsletterId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<string>("Body");
                    b.Property<DateTime>("CreatedDate");
                    b.Property<string>("Subject");
                    b.HasKey("NewsletterId");
                    b.ToTable("Newsletters");
                });

            modelBuilder.Entity("Landedex.Entities.NuGetFeed", b =>
                {
                    b.Property<int>("NuGetFeedId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int>("AccountId");
                    b.Property<string>("ApiKey");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<string>("FeedId").HasColumnType("CITEXT").HasMaxLength(200);
                    b.Property<string>("Name").HasColumnType("CITEXT");
                    b.Property<int?>("ProjectId");
                    b.Property<bool>("PublishingEnabled");
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("NuGetFeedId");
                    b.HasIndex("AccountId");
                    b.HasIndex("FeedId").IsUnique();
                    b.HasIndex("ProjectId");
                    b.ToTable("NuGetFeeds");
                });

            modelBuilder.Entity("Landedex.Entities.NuGetFeedPackage", b =>
                {
                    b.Property<int>("NuGetFeedId");
                    b.Property<int>("NuGetPackageId");
                    b.HasKey("NuGetFeedId", "NuGetPackageId");
                    b.HasIndex("NuGetPackageId");
                    b.ToTable("NuGetFeedPackages");
                });

            modelBuilder.Entity("Landedex.Entities.NuGetPackage", b =>
                {
                    b.Property<int>("NuGetPackageId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int?>("ArtifactId");
                    b.Property<int?>("ArtifactStorageId");
                    b.Property<string>("Authors");
                    b.Property<string>("Copyright");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<string>("Dependencies");
                    b.Property<string>("Description");
                    b.Property<int>("DownloadCount");
                    b.Property<string>("IconUrl");
                    b.Property<string>("Id").IsRequired().HasColumnType("CITEXT").HasMaxLength(200);
                    b.Property<bool>("IsAbsoluteLatestVersion");
                    b.Property<bool>("IsLatestVersion");
                    b.Property<bool>("IsPrerelease");
                    b.Property<string>("Language");
                    b.Property<DateTimeOffset>("LastUpdated");
                    b.Property<string>("LicenseUrl");
                    b.Property<bool>("Listed");
                    b.Property<string>("MinClientVersion");
                    b.Property<string>("Owners");
                    b.Property<string>("PackageHash");
                    b.Property<string>("PackageHashAlgorithm");
                    b.Property<long>("PackageSize");
                    b.Property<string>("ProjectUrl");
                    b.Property<DateTimeOffset>("Published");
                    b.Property<string>("ReleaseNotes");
                    b.Property<string>("ReportAbuseUrl");
                    b.Property<bool>("RequireLicenseAcceptance");
                    b.Property<string>("StoragePath");
                    b.Property<string>("Summary");
                    b.Property<string>("SupportedFrameworks");
                    b.Property<string>("Tags").HasColumnType("CITEXT");
                    b.Property<string>("Title");
                    b.Property<DateTimeOffset?>("Updated");
                    b.Property<string>("Version").IsRequired().HasColumnType("CITEXT").HasMaxLength(200);
                    b.Property<int>("VersionDownloadCount");
                    b.Property<long>("VersionNumber");
                    b.Property<string>("VersionSpecial");
                    b.HasKey("NuGetPackageId");
                    b.HasIndex("ArtifactId");
                    b.HasIndex("ArtifactStorageId");
                    b.HasIndex("Id", "Version", "VersionNumber", "IsPrerelease", "IsAbsoluteLatestVersion", "IsLatestVersion");
                    b.ToTable("NuGetPackages");
                });

            modelBuilder.Entity("Landedex.Entities.Plan", b =>
                {
                    b.Property<string>("PlanId").HasMaxLength(128);
                    b.Property<string>("AccountQuotas");
                    b.Property<int>("ArtifactStorageSize");
                    b.Property<int>("BuildCacheSize");
                    b.Property<string>("BuildCloudName");
                    b.Property<string>("BuildQuotas");
                    b.Property<int>("BuildTimeoutMinutes");
                    b.Property<int>("ConcurrentJobs");
                    b.Property<int?>("DefaultBuildWorkerImageId");
                    b.Property<int?>("GitHubPlanId");
                    b.Property<string>("Interval");
                    b.Property<bool>("IsEnterprise");
                    b.Property<string>("Name").HasColumnType("CITEXT");
                    b.Property<int>("OrgsNumber");
                    b.Property<decimal>("Price");
                    b.Property<int>("PrivateCloudConcurrentJobs");
                    b.Property<int>("PrivateProjectsLimit");
                    b.Property<bool>("PrivateRepositoriesAllowed");
                    b.Property<int>("PrivateRepositoriesLimit");
                    b.Property<bool>("ScheduledBuildsAllowed");
                    b.Property<int>("TrialBuildsNumber");
                    b.Property<int>("UsersNumber");
                    b.Property<string>("WorkerConfig");
                    b.HasKey("PlanId");
                    b.HasIndex("DefaultBuildWorkerImageId");
                    b.ToTable("Plans");
                });

            modelBuilder.Entity("Landedex.Entities.PlanUpgrade", b =>
                {
                    b.Property<string>("PlanId").HasMaxLength(128);
                    b.Property<string>("UpgradePlanId").HasMaxLength(128);
                    b.Property<int>("SortOrder");
                    b.HasKey("PlanId", "UpgradePlanId");
                    b.HasIndex("UpgradePlanId");
                    b.ToTable("PlanUpgrades");
                });

            modelBuilder.Entity("Landedex.Entities.Project", b =>
                {
                    b.Property<int>("ProjectId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int>("AccountId");
                    b.Property<bool>("AlwaysBuildClosedPullRequests");
                    b.Property<int?>("BuildPriority");
                    b.Property<int?>("BuildTimeout");
                    b.Property<string>("CommitStatusContextName");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<int?>("CurrentBuildId");
                    b.Property<string>("CustomYmlName");
                    b.Property<bool>("DisablePullRequestWebhooks");
                    b.Property<bool>("DisablePushWebhooks");
                    b.Property<bool>("EnableDeploymentInPullRequests");
                    b.Property<bool>("EnableSecureVariablesInPullRequests");
                    b.Property<bool>("EnableSecureVariablesInPullRequestsFromSameRepo");
                    b.Property<bool>("IgnoreLandedexYml");
                    b.Property<bool>("IsDeleted");
                    b.Property<bool>("IsDisabled");
                    b.Property<bool>("IsGitHubApp");
                    b.Property<bool>("IsPrivateRepository");
                    b.Property<string>("Name").HasColumnType("CITEXT").HasMaxLength(100);
                    b.Property<int>("NextBuildNumber");
                    b.Property<string>("RepositoryAuthentication");
                    b.Property<string>("RepositoryBranch");
                    b.Property<string>("RepositoryName").HasColumnType("CITEXT").HasMaxLength(300);
                    b.Property<string>("RepositoryPassword");
                    b.Property<string>("RepositoryScm").HasColumnType("CITEXT").HasMaxLength(30);
                    b.Property<string>("RepositoryType").HasColumnType("CITEXT").HasMaxLength(30);
                    b.Property<string>("RepositoryUsername");
                    b.Property<bool>("RollingBuilds");
                    b.Property<bool>("RollingBuildsDoNotCancelRunningBuilds");
                    b.Property<bool>("RollingBuildsOnlyForPullRequests");
                    b.Property<bool>("SaveBuildCacheInPullRequests");
                    b.Property<string>("ScheduleCorrelationId");
                    b.Property<string>("ScheduleCrontabExpression");
                    b.Property<bool>("SkipBranchesWithoutLandedexYml");
                    b.Property<string>("Slug").HasColumnType("CITEXT").HasMaxLength(100);
                    b.Property<string>("StatusBadgeId").HasMaxLength(50);
                    b.Property<DateTimeOffset?>("Updated");
                    b.Property<string>("VersionFormat");
                    b.Property<string>("WebhookId").HasMaxLength(50);
                    b.HasKey("ProjectId");
                    b.HasIndex("CurrentBuildId");
                    b.HasIndex("IsDeleted");
                    b.HasIndex("Name");
                    b.HasIndex("RepositoryName");
                    b.HasIndex("RepositoryScm");
                    b.HasIndex("RepositoryType");
                    b.HasIndex("StatusBadgeId");
                    b.HasIndex("WebhookId");
                    b.HasIndex("AccountId", "Slug").IsUnique();
                    b.ToTable("Projects");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectAccessRight", b =>
                {
                    b.Property<int>("ProjectId");
                    b.Property<int>("RoleId");
                    b.Property<string>("RightName").HasMaxLength(30);
                    b.Property<bool>("Allowed");
                    b.HasKey("ProjectId", "RoleId", "RightName");
                    b.HasIndex("RoleId");
                    b.ToTable("ProjectAccessRights");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectDeployKey", b =>
                {
                    b.Property<int>("ProjectId");
                    b.Property<string>("PrivateKey");
                    b.Property<string>("PublicKey");
                    b.HasKey("ProjectId");
                    b.ToTable("ProjectDeployKeys");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectRetentionPolicy", b =>
                {
                    b.Property<int>("ProjectId");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<int>("DeleteBuildsOlderThanDays");
                    b.Property<bool>("DisableRetentionPolicy");
                    b.Property<string>("ExceptBranchBuilds");
                    b.Property<string>("ExceptBuildsWithMessage");
                    b.Property<bool>("ExceptBuildsWithNugetPackages");
                    b.Property<bool>("ExceptDeployedBuilds");
                    b.Property<string>("ExceptTagBuilds");
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("ProjectId");
                    b.ToTable("ProjectRetentionPolicies");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectTag", b =>
                {
                    b.Property<int>("ProjectTagId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<string>("Name").HasColumnType("CITEXT").HasMaxLength(30);
                    b.Property<int>("ProjectId");
                    b.HasKey("ProjectTagId");
                    b.HasIndex("Name");
                    b.HasIndex("ProjectId");
                    b.ToTable("ProjectTags");
                });

            modelBuilder.Entity("Landedex.Entities.QueueMessage", b =>
                {
                    b.Property<string>("MessageId").HasMaxLength(36);
                    b.Property<string>("Body");
                    b.Property<string>("Properties");
                    b.Property<string>("QueueName").IsRequired().HasMaxLength(50);
                    b.Property<DateTimeOffset>("ScheduledEnqueue");
                    b.HasKey("MessageId");
                    b.ToTable("QueueMessages");
                });

            modelBuilder.Entity("Landedex.Entities.Role", b =>
                {
                    b.Property<int>("RoleId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int>("AccountId");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<bool>("IsSystem");
                    b.Property<string>("Name").IsRequired().HasColumnType("CITEXT").HasMaxLength(100);
                    b.Property<string>("PermissionsJson");
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("RoleId");
                    b.HasIndex("AccountId", "Name").IsUnique();
                    b.ToTable("Roles");
                });

            modelBuilder.Entity("Landedex.Entities.Schedule", b =>
                {
                    b.Property<int>("ScheduleId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<int>("AccountId");
                    b.Property<string>("CorrelationId");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<string>("CrontabExpression");
                    b.Property<bool>("IsActive");
                    b.Property<DateTimeOffset?>("LastRun");
                    b.Property<string>("Name").IsRequired().HasColumnType("CITEXT").HasMaxLength(100);
                    b.Property<DateTimeOffset?>("NextRun");
                    b.Property<string>("ScheduleJobParametersJson");
                    b.Property<string>("ScheduleJobType");
                    b.Property<DateTimeOffset?>("Updated");
                    b.HasKey("ScheduleId");
                    b.HasIndex("AccountId", "Name").IsUnique();
                    b.ToTable("Schedules");
                });

            modelBuilder.Entity("Landedex.Entities.ServerActivation", b =>
                {
                    b.Property<int>("ServerActivationId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<string>("ClientIP");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<string>("OperatingSystem");
                    b.HasKey("ServerActivationId");
                    b.ToTable("ServerActivations");
                });

            modelBuilder.Entity("Landedex.Entities.SpamEmail", b =>
                {
                    b.Property<string>("Domain").HasMaxLength(100);
                    b.HasKey("Domain");
                    b.ToTable("SpamEmails");
                });

            modelBuilder.Entity("Landedex.Entities.SystemSetting", b =>
                {
                    b.Property<string>("Name").HasColumnType("CITEXT").HasMaxLength(128);
                    b.Property<string>("Type").HasColumnType("CITEXT").HasMaxLength(128);
                    b.Property<string>("Value");
                    b.HasKey("Name", "Type");
                    b.ToTable("SystemSettings");
                });

            modelBuilder.Entity("Landedex.Entities.User", b =>
                {
                    b.Property<int>("UserId").ValueGeneratedOnAdd().HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);
                    b.Property<string>("ApiToken").HasMaxLength(200);
                    b.Property<DateTimeOffset?>("ApiTokenGenerated");
                    b.Property<string>("BitBucketUsername").HasColumnType("CITEXT").HasMaxLength(100);
                    b.Property<DateTimeOffset>("Created");
                    b.Property<string>("Email").IsRequired().HasColumnType("CITEXT").HasMaxLength(256);
                    b.Property<string>("EmailVerificationToken").HasMaxLength(50);
                    b.Property<DateTime?>("EmailVerificationTokenIssued");
                    b.Property<string>("FailedBuildNotification");
                    b.Property<string>("FailedDeploymentNotification");
                    b.Property<string>("FullName").IsRequired().HasColumnType("CITEXT");
                    b.Property<string>("GitHubEnterpriseUsername").HasColumnType("CITEXT").HasMaxLength(100);
                    b.Property<string>("GitHubUsername").HasColumnType("CITEXT").HasMaxLength(100);
                    b.Property<string>("GitLabUserId").HasColumnType("CITEXT").HasMaxLength(100);
                    b.Property<string>("LastIPAddress").HasMaxLength(50);
                    b.Property<bool>("NotifyWhenBuildStatusChangedOnly");
                    b.Property<bool>("NotifyWhenDeploymentStatusChangedOnly");
                    b.Property<int>("PageSize");
                    b.Property<string>("Password");
                    b.Property<string>("ResetPasswordToken");
                    b.Property<DateTime?>("ResetPasswordTokenIssued");
                    b.Property<string>("Salt");
                    b.Property<string>("StashUsername").HasColumnType("CITEXT").HasMaxLength(100);
                    b.Property<string>("SuccessfulBuildNotification");
                    b.Property<string>("SuccessfulDeploymentNotification");
                    b.Property<bool>("TwoFactorAuthEnabled");
                    b.Property<string>("TwoFactorAuthKey");
                    b.Property<string>("TwoFactorAuthRecoveryCodes");
                    b.Property<bool>("UnverifiedEmail");
                    b.Property<DateTimeOffset?>("Updated");
                    b.Property<string>("VerificationEmailIPAddress");
                    b.Property<string>("VsoUsername").HasColumnType("CITEXT").HasMaxLength(200);
                    b.HasKey("UserId");
                    b.HasIndex("ApiToken").IsUnique().HasFilter("\"ApiToken\" IS NOT NULL");
                    b.HasIndex("BitBucketUsername").IsUnique().HasFilter("\"BitBucketUsername\" IS NOT NULL");
                    b.HasIndex("Email").IsUnique();
                    b.HasIndex("EmailVerificationToken").IsUnique().HasFilter("\"EmailVerificationToken\" IS NOT NULL");
                    b.HasIndex("GitHubEnterpriseUsername").IsUnique().HasFilter("\"GitHubEnterpriseUsername\" IS NOT NULL");
                    b.HasIndex("GitHubUsername").IsUnique().HasFilter("\"GitHubUsername\" IS NOT NULL");
                    b.HasIndex("GitLabUserId").IsUnique().HasFilter("\"GitLabUserId\" IS NOT NULL");
                    b.HasIndex("StashUsername").IsUnique().HasFilter("\"StashUsername\" IS NOT NULL");
                    b.HasIndex("VsoUsername").IsUnique().HasFilter("\"VsoUsername\" IS NOT NULL");
                    b.ToTable("Users");
                });

            modelBuilder.Entity("Landedex.Entities.UserInvitation", b =>
                {
                    b.Property<string>("UserInvitationId").HasMaxLength(30);
                    b.Property<int>("AccountId");
                    b.Property<DateTimeOffset>("Created");
                    b.Property<string>("Email").HasColumnType("CITEXT");
                    b.Property<int>("RoleId");
                    b.HasKey("UserInvitationId");
                    b.HasIndex("AccountId");
                    b.HasIndex("RoleId");
                    b.ToTable("UserInvitations");
                });

            modelBuilder.Entity("Landedex.Entities.Account", b =>
                {
                    b.HasOne("Landedex.Entities.BuildWorkerImage", "DefaultBuildWorkerImage").WithMany().HasForeignKey("DefaultBuildWorkerImageId");
                    b.HasOne("Landedex.Entities.Plan", "Plan").WithMany().HasForeignKey("PlanId");
                });

            modelBuilder.Entity("Landedex.Entities.AccountQueuedJob", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany("QueuedJobs").HasForeignKey("AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.Build", "Build").WithMany().HasForeignKey("BuildId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob").WithMany().HasForeignKey("JobId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                    b.HasOne("Landedex.Entities.Project", "Project").WithMany().HasForeignKey("ProjectId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.AccountRetentionPolicy", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithOne("AccountRetentionPolicy").HasForeignKey("Landedex.Entities.AccountRetentionPolicy", "AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.AccountUser", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany("Users").HasForeignKey("AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.GitHubTeam", "GitHubTeam").WithMany("Members").HasForeignKey("GitHubTeamId");
                    b.HasOne("Landedex.Entities.Role", "Role").WithMany("Members").HasForeignKey("RoleId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                    b.HasOne("Landedex.Entities.User", "User").WithMany("Accounts").HasForeignKey("UserId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Artifact", b =>
                {
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob").WithMany("Artifacts").HasForeignKey("BuildJobId");
                });

            modelBuilder.Entity("Landedex.Entities.ArtifactStorage", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany().HasForeignKey("AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.ArtifactStorageSettings", b =>
                {
                    b.HasOne("Landedex.Entities.ArtifactStorage", "ArtifactStorage").WithOne("Settings").HasForeignKey("Landedex.Entities.ArtifactStorageSettings", "ArtifactStorageId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Build", b =>
                {
                    b.HasOne("Landedex.Entities.BuildBranch", "BuildBranch").WithMany().HasForeignKey("BuildBranchId");
                    b.HasOne("Landedex.Entities.BuildPullRequest", "BuildPullRequest").WithMany().HasForeignKey("BuildPullRequestId");
                    b.HasOne("Landedex.Entities.BuildTag", "BuildTag").WithMany().HasForeignKey("BuildTagId");
                    b.HasOne("Landedex.Entities.Project", "Project").WithMany("Builds").HasForeignKey("ProjectId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildBranch", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project").WithMany().HasForeignKey("ProjectId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildCache", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany().HasForeignKey("AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildCacheSettings", b =>
                {
                    b.HasOne("Landedex.Entities.BuildCache", "BuildCache").WithOne("Settings").HasForeignKey("Landedex.Entities.BuildCacheSettings", "BuildCacheId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloud", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany().HasForeignKey("AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudGroup", b =>
                {
                    b.HasOne("Landedex.Entities.BuildCloud", "BuildCloud").WithMany("Groups").HasForeignKey("BuildCloudId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudJob", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany("RunningJobs").HasForeignKey("AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.ArtifactStorage", "ArtifactStorage").WithMany().HasForeignKey("ArtifactStorageId");
                    b.HasOne("Landedex.Entities.BuildCache", "BuildCache").WithMany().HasForeignKey("BuildCacheId");
                    b.HasOne("Landedex.Entities.BuildCloud", "BuildCloud").WithMany("BuildJobs").HasForeignKey("BuildCloudId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                    b.HasOne("Landedex.Entities.Build", "Build").WithMany().HasForeignKey("BuildId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                    b.HasOne("Landedex.Entities.BuildWorkerImage", "BuildWorkerImage").WithMany().HasForeignKey("BuildWorkerImageId");
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob").WithMany().HasForeignKey("JobId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                    b.HasOne("Landedex.Entities.Project", "Project").WithMany().HasForeignKey("ProjectId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudSettings", b =>
                {
                    b.HasOne("Landedex.Entities.BuildCloud", "BuildCloud").WithOne("Settings").HasForeignKey("Landedex.Entities.BuildCloudSettings", "BuildCloudId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildConfiguration", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project").WithOne("Configuration").HasForeignKey("Landedex.Entities.BuildConfiguration", "ProjectId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildJob", b =>
                {
                    b.HasOne("Landedex.Entities.Build", "Build").WithMany("Jobs").HasForeignKey("BuildId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.BuildWorkerImage", "BuildWorkerImage").WithMany().HasForeignKey("BuildWorkerImageId");
                    b.HasOne("Landedex.Entities.Job", "Job").WithMany().HasForeignKey("JobId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobCompilationMessage", b =>
                {
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob").WithMany("CompilationMessages").HasForeignKey("BuildJobId");
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobPerformanceCounter", b =>
                {
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob").WithOne("PerformanceCounters").HasForeignKey("Landedex.Entities.BuildJobPerformanceCounter", "JobId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobTest", b =>
                {
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob").WithMany("Tests").HasForeignKey("BuildJobId");
                });

            modelBuilder.Entity("Landedex.Entities.BuildMessage", b =>
                {
                    b.HasOne("Landedex.Entities.Build", "Build").WithMany("Messages").HasForeignKey("BuildId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildPullRequest", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project").WithMany().HasForeignKey("ProjectId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildTag", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project").WithMany().HasForeignKey("ProjectId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildWorkerImage", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany().HasForeignKey("AccountId");
                });

            modelBuilder.Entity("Landedex.Entities.Deployment", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment").WithMany("Deployments").HasForeignKey("DeploymentEnvironmentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob").WithMany("Deployments").HasForeignKey("JobId");
                    b.HasOne("Landedex.Entities.Project", "Project").WithMany().HasForeignKey("ProjectId");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironment", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany("DeploymentEnvironments").HasForeignKey("AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentAccessRight", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment").WithMany("AccessRights").HasForeignKey("DeploymentEnvironmentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.Role", "Role").WithMany().HasForeignKey("RoleId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentProject", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment").WithMany("Projects").HasForeignKey("DeploymentEnvironmentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.Project", "Project").WithMany("Environments").HasForeignKey("ProjectId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentSettings", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment").WithOne("Settings").HasForeignKey("Landedex.Entities.DeploymentEnvironmentSettings", "DeploymentEnvironmentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentTag", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment").WithMany("Tags").HasForeignKey("DeploymentEnvironmentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentJob", b =>
                {
                    b.HasOne("Landedex.Entities.Deployment", "Deployment").WithMany("Jobs").HasForeignKey("DeploymentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.Job", "Job").WithMany().HasForeignKey("JobId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentMessage", b =>
                {
                    b.HasOne("Landedex.Entities.Deployment", "Deployment").WithMany("Messages").HasForeignKey("DeploymentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentSettings", b =>
                {
                    b.HasOne("Landedex.Entities.Deployment", "Deployment").WithOne("Settings").HasForeignKey("Landedex.Entities.DeploymentSettings", "DeploymentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.GitHubAppInstallation", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany("GitHubAppInstallations").HasForeignKey("AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.GitHubMarketplacePurchase", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithOne("GitHubMarketplacePurchase").HasForeignKey("Landedex.Entities.GitHubMarketplacePurchase", "AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.GitHubTeam", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany("GitHubTeams").HasForeignKey("AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.Role", "Role").WithMany().HasForeignKey("RoleId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.JobMessage", b =>
                {
                    b.HasOne("Landedex.Entities.Job", "Job").WithMany("Messages").HasForeignKey("JobId");
                });

            modelBuilder.Entity("Landedex.Entities.NuGetFeed", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany("NuGetFeeds").HasForeignKey("AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.Project", "Project").WithMany("NuGetFeeds").HasForeignKey("ProjectId");
                });

            modelBuilder.Entity("Landedex.Entities.NuGetFeedPackage", b =>
                {
                    b.HasOne("Landedex.Entities.NuGetFeed", "NuGetFeed").WithMany("Packages").HasForeignKey("NuGetFeedId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.NuGetPackage", "NuGetPackage").WithMany("Feeds").HasForeignKey("NuGetPackageId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.NuGetPackage", b =>
                {
                    b.HasOne("Landedex.Entities.Artifact", "Artifact").WithMany("NuGetPackages").HasForeignKey("ArtifactId");
                    b.HasOne("Landedex.Entities.ArtifactStorage", "ArtifactStorage").WithMany().HasForeignKey("ArtifactStorageId");
                });

            modelBuilder.Entity("Landedex.Entities.Plan", b =>
                {
                    b.HasOne("Landedex.Entities.BuildWorkerImage", "DefaultBuildWorkerImage").WithMany().HasForeignKey("DefaultBuildWorkerImageId");
                });

            modelBuilder.Entity("Landedex.Entities.PlanUpgrade", b =>
                {
                    b.HasOne("Landedex.Entities.Plan", "Plan").WithMany().HasForeignKey("PlanId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.Plan", "UpgradePlan").WithMany().HasForeignKey("UpgradePlanId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Project", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany("Projects").HasForeignKey("AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.Build", "CurrentBuild").WithMany().HasForeignKey("CurrentBuildId");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectAccessRight", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project").WithMany("AccessRights").HasForeignKey("ProjectId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.Role", "Role").WithMany().HasForeignKey("RoleId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.ProjectDeployKey", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project").WithOne("RepositoryDeployKey").HasForeignKey("Landedex.Entities.ProjectDeployKey", "ProjectId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.ProjectRetentionPolicy", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project").WithOne("ProjectRetentionPolicy").HasForeignKey("Landedex.Entities.ProjectRetentionPolicy", "ProjectId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.ProjectTag", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project").WithMany("Tags").HasForeignKey("ProjectId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Role", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany("Roles").HasForeignKey("AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Schedule", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany().HasForeignKey("AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.UserInvitation", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account").WithMany("UserInvitations").HasForeignKey("AccountId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                    b.HasOne("Landedex.Entities.Role", "Role").WithMany().HasForeignKey("RoleId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                });
        }
    }
}
