using Landedex.DataAccess.PostgreSQL;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace Landedex.DataAccess.PostgreSQL.Migrations
{
    public partial class BuildEnvironments : Migration
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                .HasAnnotation("ProductVersion", "3.1.2")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            modelBuilder.Entity("Landedex.Entities.Account", b =>
                {
                    b.Property<int>("AccountId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<string>("AccountQuotas")
                        .HasColumnType("text");

                    b.Property<bool>("AllowArtifactStorageOverride")
                        .HasColumnType("boolean");

                    b.Property<bool>("AllowBuildCacheOverride")
                        .HasColumnType("boolean");

                    b.Property<bool>("AllowBuildCloudOverride")
                        .HasColumnType("boolean");

                    b.Property<bool>("AllowCustomBuildEnvironment")
                        .HasColumnType("boolean");

                    b.Property<string>("AllowedBuildClouds")
                        .HasColumnType("text");

                    b.Property<int>("ArtifactStorageSize")
                        .HasColumnType("integer");

                    b.Property<string>("BillingAddress")
                        .HasColumnType("text");

                    b.Property<string>("BillingCity")
                        .HasColumnType("text");

                    b.Property<string>("BillingCountry")
                        .HasColumnType("text");

                    b.Property<string>("BillingEmail")
                        .HasColumnType("CITEXT");

                    b.Property<string>("BillingState")
                        .HasColumnType("text");

                    b.Property<string>("BillingZip")
                        .HasColumnType("text");

                    b.Property<string>("BitBucketAuthorizationJson")
                        .HasColumnType("text");

                    b.Property<bool>("Blocked")
                        .HasColumnType("boolean");

                    b.Property<int>("BuildCacheSize")
                        .HasColumnType("integer");

                    b.Property<string>("BuildCloudName")
                        .HasColumnType("text");

                    b.Property<string>("BuildQuotas")
                        .HasColumnType("text");

                    b.Property<int>("BuildTimeoutMinutes")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset?>("CancellationDate")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("CompanyName")
                        .HasColumnType("CITEXT");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("CustomerId")
                        .HasColumnType("character varying(50)")
                        .HasMaxLength(50);

                    b.Property<int?>("DefaultBuildWorkerImageId")
                        .HasColumnType("integer");

                    b.Property<int?>("DeploymentTimeoutMinutes")
                        .HasColumnType("integer");

                    b.Property<string>("DisabledLoginMethods")
                        .HasColumnType("text");

                    b.Property<string>("EncryptionKey")
                        .HasColumnType("text");

                    b.Property<string>("EnterpriseLicenseId")
                        .HasColumnType("character varying(50)")
                        .HasMaxLength(50);

                    b.Property<string>("FeatureFlags")
                        .HasColumnType("text");

                    b.Property<string>("GitHubAuthorizationJson")
                        .HasColumnType("text");

                    b.Property<string>("GitHubEnterpriseAuthorizationJson")
                        .HasColumnType("text");

                    b.Property<string>("GitLabAuthorizationJson")
                        .HasColumnType("text");

                    b.Property<string>("GitLabEnterpriseAuthorizationJson")
                        .HasColumnType("text");

                    b.Property<string>("GiteaAuthorizationJson")
                        .HasColumnType("text");

                    b.Property<bool>("IsAdmin")
                        .HasColumnType("boolean");

                    b.Property<string>("KilnAuthorizationJson")
                        .HasColumnType("text");

                    b.Property<bool>("ManualPayments")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

                    b.Property<string>("Notes")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("PlanEnd")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("PlanId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<System.DateTimeOffset>("PlanStart")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("PlanStatus")
                        .HasColumnType("text");

                    b.Property<string>("RegistrationIPAddress")
                        .HasColumnType("text");

                    b.Property<bool>("RequireTwoFactorAuth")
                        .HasColumnType("boolean");

                    b.Property<bool>("ScheduledBuildsAllowed")
                        .HasColumnType("boolean");

                    b.Property<string>("StashAuthorizationJson")
                        .HasColumnType("text");

                    b.Property<string>("TimeZoneId")
                        .HasColumnType("text");

                    b.Property<bool>("Unpaid")
                        .HasColumnType("boolean");

                    b.Property<bool>("Unverified")
                        .HasColumnType("boolean");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("VatNumber")
                        .HasColumnType("text");

                    b.Property<string>("VsoAuthorizationJson")
                        .HasColumnType("text");

                    b.Property<string>("WebhookId")
                        .HasColumnType("character varying(50)")
                        .HasMaxLength(50);

                    b.Property<string>("WorkerConfig")
                        .HasColumnType("text");

                    b.HasKey("AccountId");

                    b.HasIndex("CustomerId")
                        .IsUnique()
                        .HasFilter("\"CustomerId\" IS NOT NULL");

                    b.HasIndex("DefaultBuildWorkerImageId");

                    b.HasIndex("EnterpriseLicenseId")
                        .IsUnique()
                        .HasFilter("\"EnterpriseLicenseId\" IS NOT NULL");

                    b.HasIndex("Name")
                        .IsUnique();

                    b.HasIndex("PlanId");

                    b.HasIndex("WebhookId")
                        .IsUnique()
                        .HasFilter("\"WebhookId\" IS NOT NULL");

                    b.ToTable("Accounts");
                });

            modelBuilder.Entity("Landedex.Entities.AccountQueuedJob", b =>
                {
                    b.Property<string>("JobId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<string>("ArtifactStorageOverride")
                        .HasColumnType("text");

                    b.Property<string>("BackupCloudOverride")
                        .HasColumnType("text");

                    b.Property<int>("BuildId")
                        .HasColumnType("integer");

                    b.Property<int?>("BuildPriority")
                        .HasColumnType("integer");

                    b.Property<string>("CacheOverride")
                        .HasColumnType("text");

                    b.Property<string>("CloudOverride")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("ImageOverride")
                        .HasColumnType("text");

                    b.Property<int?>("MaxJobsPerGroup")
                        .HasColumnType("integer");

                    b.Property<int?>("MaxJobsPerProject")
                        .HasColumnType("integer");

                    b.Property<int>("ProjectId")
                        .HasColumnType("integer");

                    b.HasKey("JobId");

                    b.HasIndex("AccountId");

                    b.HasIndex("BuildId");

                    b.HasIndex("ProjectId");

                    b.ToTable("AccountQueuedJobs");
                });

            modelBuilder.Entity("Landedex.Entities.AccountRetentionPolicy", b =>
                {
                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("DeleteBuildsOlderThanDays")
                        .HasColumnType("integer");

                    b.Property<int?>("DeleteNuGetPackagesOlderThanDays")
                        .HasColumnType("integer");

                    b.Property<string>("ExceptBranchBuilds")
                        .HasColumnType("text");

                    b.Property<string>("ExceptBuildsWithMessage")
                        .HasColumnType("text");

                    b.Property<bool>("ExceptBuildsWithNugetPackages")
                        .HasColumnType("boolean");

                    b.Property<bool>("ExceptDeployedBuilds")
                        .HasColumnType("boolean");

                    b.Property<string>("ExceptNuGetPackageIds")
                        .HasColumnType("text");

                    b.Property<string>("ExceptTagBuilds")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("AccountId");

                    b.ToTable("AccountRetentionPolicies");
                });

            modelBuilder.Entity("Landedex.Entities.AccountUser", b =>
                {
                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<int>("UserId")
                        .HasColumnType("integer");

                    b.Property<string>("ApiToken")
                        .HasColumnType("character varying(200)")
                        .HasMaxLength(200);

                    b.Property<System.DateTimeOffset?>("ApiTokenGenerated")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("FailedBuildNotification")
                        .HasColumnType("text");

                    b.Property<string>("FailedDeploymentNotification")
                        .HasColumnType("text");

                    b.Property<int?>("GitHubTeamId")
                        .HasColumnType("integer");

                    b.Property<bool>("IsCollaborator")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsOwner")
                        .HasColumnType("boolean");

                    b.Property<bool>("NotifyWhenBuildStatusChangedOnly")
                        .HasColumnType("boolean");

                    b.Property<bool>("NotifyWhenDeploymentStatusChangedOnly")
                        .HasColumnType("boolean");

                    b.Property<int>("RoleId")
                        .HasColumnType("integer");

                    b.Property<string>("SuccessfulBuildNotification")
                        .HasColumnType("text");

                    b.Property<string>("SuccessfulDeploymentNotification")
                        .HasColumnType("text");

                    b.HasKey("AccountId", "UserId");

                    b.HasIndex("ApiToken")
                        .IsUnique()
                        .HasFilter("\"ApiToken\" IS NOT NULL");

                    b.HasIndex("GitHubTeamId");

                    b.HasIndex("RoleId");

                    b.HasIndex("UserId");

                    b.ToTable("AccountUsers");
                });

            modelBuilder.Entity("Landedex.Entities.Artifact", b =>
                {
                    b.Property<int>("ArtifactId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<string>("BuildJobId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("FileName")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(255);

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsProcessedDeleted")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT");

                    b.Property<long?>("Size")
                        .HasColumnType("bigint");

                    b.Property<string>("Type")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("ArtifactId");

                    b.HasIndex("Created");

                    b.HasIndex("IsDeleted");

                    b.HasIndex("IsProcessedDeleted");

                    b.HasIndex("BuildJobId", "FileName")
                        .IsUnique();

                    b.ToTable("Artifacts");
                });

            modelBuilder.Entity("Landedex.Entities.ArtifactStorage", b =>
                {
                    b.Property<int>("ArtifactStorageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<int?>("BuildEnvironmentId")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<string>("StorageType")
                        .HasColumnType("character varying(100)")
                        .HasMaxLength(100);

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("ArtifactStorageId");

                    b.HasIndex("BuildEnvironmentId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("ArtifactStorages");
                });

            modelBuilder.Entity("Landedex.Entities.ArtifactStorageSettings", b =>
                {
                    b.Property<int>("ArtifactStorageId")
                        .HasColumnType("integer");

                    b.Property<string>("SettingsJson")
                        .HasColumnType("text");

                    b.HasKey("ArtifactStorageId");

                    b.ToTable("ArtifactStorageSettings");
                });

            modelBuilder.Entity("Landedex.Entities.BlacklistedIP", b =>
                {
                    b.Property<string>("Address")
                        .HasColumnType("character varying(16)")
                        .HasMaxLength(16);

                    b.HasKey("Address");

                    b.ToTable("BlacklistedIPs");
                });

            modelBuilder.Entity("Landedex.Entities.Build", b =>
                {
                    b.Property<int>("BuildId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<string>("AuthorEmail")
                        .HasColumnType("text");

                    b.Property<string>("AuthorName")
                        .HasColumnType("text");

                    b.Property<string>("AuthorUsername")
                        .HasColumnType("text");

                    b.Property<string>("Branch")
                        .HasColumnType("character varying(200)")
                        .HasMaxLength(200);

                    b.Property<int?>("BuildBranchId")
                        .HasColumnType("integer");

                    b.Property<int>("BuildNumber")
                        .HasColumnType("integer");

                    b.Property<int?>("BuildPullRequestId")
                        .HasColumnType("integer");

                    b.Property<int?>("BuildTagId")
                        .HasColumnType("integer");

                    b.Property<string>("CommitId")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("Committed")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("CommitterEmail")
                        .HasColumnType("text");

                    b.Property<string>("CommitterName")
                        .HasColumnType("text");

                    b.Property<string>("CommitterUsername")
                        .HasColumnType("text");

                    b.Property<bool>("ConfigureNuGetAccountSource")
                        .HasColumnType("boolean");

                    b.Property<bool>("ConfigureNuGetProjectSource")
                        .HasColumnType("boolean");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("DisableNuGetPublishForOctopusPackages")
                        .HasColumnType("boolean");

                    b.Property<bool>("DisableNuGetPublishOnPullRequests")
                        .HasColumnType("boolean");

                    b.Property<bool>("FastFinish")
                        .HasColumnType("boolean");

                    b.Property<System.DateTimeOffset?>("Finished")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("boolean");

                    b.Property<string>("Message")
                        .HasColumnType("text");

                    b.Property<int>("ProjectId")
                        .HasColumnType("integer");

                    b.Property<string>("PullRequestHeadBranch")
                        .HasColumnType("text");

                    b.Property<string>("PullRequestHeadCommitId")
                        .HasColumnType("text");

                    b.Property<string>("PullRequestHeadRepository")
                        .HasColumnType("text");

                    b.Property<string>("PullRequestId")
                        .HasColumnType("character varying(20)")
                        .HasMaxLength(20);

                    b.Property<string>("PullRequestName")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("Started")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Status")
                        .HasColumnType("character varying(20)")
                        .HasMaxLength(20);

                    b.Property<string>("Tag")
                        .HasColumnType("character varying(200)")
                        .HasMaxLength(200);

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Version")
                        .HasColumnType("character varying(200)")
                        .HasMaxLength(200);

                    b.HasKey("BuildId");

                    b.HasIndex("BuildBranchId");

                    b.HasIndex("BuildPullRequestId");

                    b.HasIndex("BuildTagId");

                    b.HasIndex("IsDeleted");

                    b.HasIndex("ProjectId", "Version")
                        .IsUnique();

                    b.ToTable("Builds");
                });

            modelBuilder.Entity("Landedex.Entities.BuildBranch", b =>
                {
                    b.Property<int>("BuildBranchId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<System.DateTimeOffset>("FirstBuilt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset>("LastBuilt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

                    b.Property<int>("ProjectId")
                        .HasColumnType("integer");

                    b.HasKey("BuildBranchId");

                    b.HasIndex("Name");

                    b.HasIndex("ProjectId");

                    b.ToTable("BuildBranches");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCache", b =>
                {
                    b.Property<int>("BuildCacheId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<int?>("BuildEnvironmentId")
                        .HasColumnType("integer");

                    b.Property<string>("CacheType")
                        .HasColumnType("character varying(100)")
                        .HasMaxLength(100);

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("BuildCacheId");

                    b.HasIndex("BuildEnvironmentId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("BuildCaches");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCacheSettings", b =>
                {
                    b.Property<int>("BuildCacheId")
                        .HasColumnType("integer");

                    b.Property<string>("SettingsJson")
                        .HasColumnType("text");

                    b.HasKey("BuildCacheId");

                    b.ToTable("BuildCacheSettings");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloud", b =>
                {
                    b.Property<int>("BuildCloudId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<string>("ArtifactStorageName")
                        .HasColumnType("text");

                    b.Property<string>("BuildCacheName")
                        .HasColumnType("text");

                    b.Property<int?>("BuildEnvironmentId")
                        .HasColumnType("integer");

                    b.Property<int?>("BusyWorkers")
                        .HasColumnType("integer");

                    b.Property<string>("CloudType")
                        .HasColumnType("character varying(100)")
                        .HasMaxLength(100);

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("Disabled")
                        .HasColumnType("boolean");

                    b.Property<int>("FailedStartsCount")
                        .HasColumnType("integer");

                    b.Property<int?>("FailureAttempts")
                        .HasColumnType("integer");

                    b.Property<int?>("FailureBackoffTimeSeconds")
                        .HasColumnType("integer");

                    b.Property<string>("GroupDistributionStrategy")
                        .HasColumnType("character varying(50)")
                        .HasMaxLength(50);

                    b.Property<string>("HostAuthorizationToken")
                        .HasColumnType("character varying(100)")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("boolean");

                    b.Property<int?>("JobStartAttempts")
                        .HasColumnType("integer");

                    b.Property<string>("JobStartFailureFallbackCloudName")
                        .HasColumnType("text");

                    b.Property<int?>("JobStartTimeoutSeconds")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset?>("LastFailed")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset?>("LastSeenOnline")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<System.DateTimeOffset?>("PlannedShutdownTime")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("ProvisionFallbackCloudName")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("WorkersCapacity")
                        .HasColumnType("integer");

                    b.HasKey("BuildCloudId");

                    b.HasIndex("BuildEnvironmentId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("BuildClouds");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudGroup", b =>
                {
                    b.Property<int>("BuildCloudGroupId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int>("BuildCloudId")
                        .HasColumnType("integer");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(30);

                    b.HasKey("BuildCloudGroupId");

                    b.HasIndex("BuildCloudId");

                    b.HasIndex("Name");

                    b.ToTable("BuildCloudGroups");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudJob", b =>
                {
                    b.Property<string>("WorkerId")
                        .HasColumnType("character varying(40)")
                        .HasMaxLength(40);

                    b.Property<int>("BuildCloudId")
                        .HasColumnType("integer");

                    b.Property<string>("JobId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<int?>("ArtifactStorageId")
                        .HasColumnType("integer");

                    b.Property<int?>("BuildCacheId")
                        .HasColumnType("integer");

                    b.Property<int>("BuildId")
                        .HasColumnType("integer");

                    b.Property<int?>("BuildWorkerImageId")
                        .HasColumnType("integer");

                    b.Property<string>("CloudOrGroupName")
                        .HasColumnType("CITEXT");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("FailedStartsCount")
                        .HasColumnType("integer");

                    b.Property<string>("GroupName")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(128);

                    b.Property<int>("ProjectId")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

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
                    b.Property<int>("BuildCloudId")
                        .HasColumnType("integer");

                    b.Property<string>("SettingsJson")
                        .HasColumnType("text");

                    b.HasKey("BuildCloudId");

                    b.ToTable("BuildCloudSettings");
                });

            modelBuilder.Entity("Landedex.Entities.BuildConfiguration", b =>
                {
                    b.Property<int>("ProjectId")
                        .HasColumnType("integer");

                    b.Property<string>("ConfigurationJson")
                        .HasColumnType("text");

                    b.HasKey("ProjectId");

                    b.ToTable("BuildConfigurations");
                });

            modelBuilder.Entity("Landedex.Entities.BuildEnvironment", b =>
                {
                    b.Property<int>("BuildEnvironmentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<int>("BuildMinutesTotal")
                        .HasColumnType("integer");

                    b.Property<int>("BuildMinutesUsed")
                        .HasColumnType("integer");

                    b.Property<string>("CloudRegion")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("CloudType")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("CustomImagesTotal")
                        .HasColumnType("integer");

                    b.Property<int>("DiskSize")
                        .HasColumnType("integer");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("character varying(100)")
                        .HasMaxLength(100);

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("VmSize")
                        .IsRequired()
                        .HasColumnType("text");

                    b.HasKey("BuildEnvironmentId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("BuildEnvironments");
                });

            modelBuilder.Entity("Landedex.Entities.BuildJob", b =>
                {
                    b.Property<string>("JobId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<bool>("AllowFailure")
                        .HasColumnType("boolean");

                    b.Property<int?>("ArtifactStorageId")
                        .HasColumnType("integer");

                    b.Property<string>("ArtifactsStoragePath")
                        .HasColumnType("text");

                    b.Property<int?>("ArtifactsTotal")
                        .HasColumnType("integer");

                    b.Property<int?>("BuildCacheId")
                        .HasColumnType("integer");

                    b.Property<int?>("BuildCloudId")
                        .HasColumnType("integer");

                    b.Property<int>("BuildId")
                        .HasColumnType("integer");

                    b.Property<int?>("BuildWorkerImageId")
                        .HasColumnType("integer");

                    b.Property<int?>("CompilationMessagesError")
                        .HasColumnType("integer");

                    b.Property<int?>("CompilationMessagesTotal")
                        .HasColumnType("integer");

                    b.Property<int?>("CompilationMessagesWarning")
                        .HasColumnType("integer");

                    b.Property<int?>("TestsFailed")
                        .HasColumnType("integer");

                    b.Property<int?>("TestsPassed")
                        .HasColumnType("integer");

                    b.Property<int?>("TestsTotal")
                        .HasColumnType("integer");

                    b.Property<string>("WorkerId")
                        .HasColumnType("character varying(40)")
                        .HasMaxLength(40);

                    b.HasKey("JobId");

                    b.HasIndex("BuildId");

                    b.HasIndex("BuildWorkerImageId");

                    b.ToTable("BuildJobs");
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobCompilationMessage", b =>
                {
                    b.Property<int>("BuildJobCompilationMessageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<string>("BuildJobId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<string>("Category")
                        .HasColumnType("text");

                    b.Property<int?>("Column")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Details")
                        .HasColumnType("text");

                    b.Property<string>("FileName")
                        .HasColumnType("text");

                    b.Property<int?>("Line")
                        .HasColumnType("integer");

                    b.Property<string>("Message")
                        .HasColumnType("text");

                    b.Property<string>("ProjectFileName")
                        .HasColumnType("text");

                    b.Property<string>("ProjectName")
                        .HasColumnType("text");

                    b.HasKey("BuildJobCompilationMessageId");

                    b.HasIndex("BuildJobId");

                    b.ToTable("BuildJobCompilationMessages");
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobPerformanceCounter", b =>
                {
                    b.Property<string>("JobId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<int>("CpuGuestRuntimeAvg")
                        .HasColumnType("integer");

                    b.Property<int>("DiskReadBytesSecAvg")
                        .HasColumnType("integer");

                    b.Property<int>("DiskReadBytesSecMax")
                        .HasColumnType("integer");

                    b.Property<long>("DiskReadBytesTotal")
                        .HasColumnType("bigint");

                    b.Property<int>("DiskReadIopsAvg")
                        .HasColumnType("integer");

                    b.Property<int>("DiskReadIopsMax")
                        .HasColumnType("integer");

                    b.Property<long>("DiskSizeBytesTotal")
                        .HasColumnType("bigint");

                    b.Property<int>("DiskWriteBytesSecAvg")
                        .HasColumnType("integer");

                    b.Property<int>("DiskWriteBytesSecMax")
                        .HasColumnType("integer");

                    b.Property<long>("DiskWriteBytesTotal")
                        .HasColumnType("bigint");

                    b.Property<int>("DiskWriteIopsAvg")
                        .HasColumnType("integer");

                    b.Property<int>("DiskWriteIopsMax")
                        .HasColumnType("integer");

                    b.Property<int>("MemoryGuestVisibleMbytesAvg")
                        .HasColumnType("integer");

                    b.Property<int>("MemoryGuestVisibleMbytesMax")
                        .HasColumnType("integer");

                    b.Property<int>("MemoryPressureAvg")
                        .HasColumnType("integer");

                    b.Property<int>("MemoryPressureMax")
                        .HasColumnType("integer");

                    b.Property<int>("NetworkReceivedBytesSecAvg")
                        .HasColumnType("integer");

                    b.Property<int>("NetworkReceivedBytesSecMax")
                        .HasColumnType("integer");

                    b.Property<long>("NetworkReceivedBytesTotal")
                        .HasColumnType("bigint");

                    b.Property<int>("NetworkSentBytesSecAvg")
                        .HasColumnType("integer");

                    b.Property<int>("NetworkSentBytesSecMax")
                        .HasColumnType("integer");

                    b.Property<long>("NetworkSentBytesTotal")
                        .HasColumnType("bigint");

                    b.HasKey("JobId");

                    b.ToTable("BuildJobPerformanceCounters");
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobTest", b =>
                {
                    b.Property<int>("BuildJobTestId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<string>("BuildJobId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<long?>("Duration")
                        .HasColumnType("bigint");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("text");

                    b.Property<string>("ErrorStackTrace")
                        .HasColumnType("text");

                    b.Property<string>("FileName")
                        .HasColumnType("text");

                    b.Property<string>("Framework")
                        .HasColumnType("text");

                    b.Property<string>("Name")
                        .HasColumnType("text");

                    b.Property<string>("Outcome")
                        .HasColumnType("text");

                    b.Property<string>("StdErr")
                        .HasColumnType("text");

                    b.Property<string>("StdOut")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("BuildJobTestId");

                    b.HasIndex("BuildJobId");

                    b.ToTable("BuildJobTests");
                });

            modelBuilder.Entity("Landedex.Entities.BuildMessage", b =>
                {
                    b.Property<int>("BuildMessageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int>("BuildId")
                        .HasColumnType("integer");

                    b.Property<string>("Category")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Details")
                        .HasColumnType("text");

                    b.Property<string>("Message")
                        .HasColumnType("text");

                    b.HasKey("BuildMessageId");

                    b.HasIndex("BuildId");

                    b.ToTable("BuildMessages");
                });

            modelBuilder.Entity("Landedex.Entities.BuildPullRequest", b =>
                {
                    b.Property<int>("BuildPullRequestId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<System.DateTimeOffset>("FirstBuilt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Id")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(20);

                    b.Property<System.DateTimeOffset>("LastBuilt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("ProjectId")
                        .HasColumnType("integer");

                    b.Property<string>("Title")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

                    b.HasKey("BuildPullRequestId");

                    b.HasIndex("Id");

                    b.HasIndex("ProjectId");

                    b.ToTable("BuildPullRequests");
                });

            modelBuilder.Entity("Landedex.Entities.BuildTag", b =>
                {
                    b.Property<int>("BuildTagId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<System.DateTimeOffset>("FirstBuilt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset>("LastBuilt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

                    b.Property<int>("ProjectId")
                        .HasColumnType("integer");

                    b.HasKey("BuildTagId");

                    b.HasIndex("Name");

                    b.HasIndex("ProjectId");

                    b.ToTable("BuildTags");
                });

            modelBuilder.Entity("Landedex.Entities.BuildWorkerImage", b =>
                {
                    b.Property<int>("BuildWorkerImageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int?>("AccountId")
                        .HasColumnType("integer");

                    b.Property<string>("BuildCloudName")
                        .HasColumnType("text");

                    b.Property<int?>("BuildEnvironmentId")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset?>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("DisplayOrder")
                        .HasColumnType("integer");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsSystem")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(50);

                    b.Property<string>("OsType")
                        .HasColumnType("text");

                    b.Property<string>("Status")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("BuildWorkerImageId");

                    b.HasIndex("AccountId");

                    b.HasIndex("BuildEnvironmentId");

                    b.ToTable("BuildWorkerImages");
                });

            modelBuilder.Entity("Landedex.Entities.Deployment", b =>
                {
                    b.Property<int>("DeploymentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("DeploymentEnvironmentId")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset?>("Finished")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("boolean");

                    b.Property<string>("JobId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<int?>("ProjectId")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset?>("Started")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Status")
                        .HasColumnType("character varying(20)")
                        .HasMaxLength(20);

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("DeploymentId");

                    b.HasIndex("DeploymentEnvironmentId");

                    b.HasIndex("IsDeleted");

                    b.HasIndex("JobId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Deployments");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironment", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("EnvironmentAccessKey")
                        .HasColumnType("character varying(100)")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<int>("ProjectsMode")
                        .HasColumnType("integer");

                    b.Property<string>("Provider")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("DeploymentEnvironmentId");

                    b.HasIndex("EnvironmentAccessKey");

                    b.HasIndex("IsDeleted");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("DeploymentEnvironments");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentAccessRight", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId")
                        .HasColumnType("integer");

                    b.Property<int>("RoleId")
                        .HasColumnType("integer");

                    b.Property<string>("RightName")
                        .HasColumnType("character varying(30)")
                        .HasMaxLength(30);

                    b.Property<bool>("Allowed")
                        .HasColumnType("boolean");

                    b.HasKey("DeploymentEnvironmentId", "RoleId", "RightName");

                    b.HasIndex("RoleId");

                    b.ToTable("DeploymentEnvironmentAccessRights");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentProject", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId")
                        .HasColumnType("integer");

                    b.Property<int>("ProjectId")
                        .HasColumnType("integer");

                    b.HasKey("DeploymentEnvironmentId", "ProjectId");

                    b.HasIndex("ProjectId");

                    b.ToTable("DeploymentEnvironmentProjects");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentSettings", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId")
                        .HasColumnType("integer");

                    b.Property<string>("SettingsJson")
                        .HasColumnType("text");

                    b.HasKey("DeploymentEnvironmentId");

                    b.ToTable("DeploymentEnvironmentSettings");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentTag", b =>
                {
                    b.Property<int>("DeploymentEnvironmentTagId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int>("DeploymentEnvironmentId")
                        .HasColumnType("integer");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(30);

                    b.HasKey("DeploymentEnvironmentTagId");

                    b.HasIndex("DeploymentEnvironmentId");

                    b.HasIndex("Name");

                    b.ToTable("DeploymentEnvironmentTags");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentJob", b =>
                {
                    b.Property<string>("JobId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.HasKey("JobId");

                    b.HasIndex("DeploymentId");

                    b.ToTable("DeploymentJobs");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentMessage", b =>
                {
                    b.Property<int>("DeploymentMessageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<string>("Category")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<string>("Details")
                        .HasColumnType("text");

                    b.Property<string>("Message")
                        .HasColumnType("text");

                    b.HasKey("DeploymentMessageId");

                    b.HasIndex("DeploymentId");

                    b.ToTable("DeploymentMessages");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentSettings", b =>
                {
                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<string>("SettingsJson")
                        .HasColumnType("text");

                    b.HasKey("DeploymentId");

                    b.ToTable("DeploymentSettings");
                });

            modelBuilder.Entity("Landedex.Entities.EventLog", b =>
                {
                    b.Property<string>("PartitionKey")
                        .HasColumnType("character varying(50)")
                        .HasMaxLength(50);

                    b.Property<string>("RowKey")
                        .HasColumnType("character varying(30)")
                        .HasMaxLength(30);

                    b.Property<string>("Category")
                        .HasColumnType("character varying(15)")
                        .HasMaxLength(15);

                    b.Property<string>("Details")
                        .HasColumnType("text");

                    b.Property<string>("Message")
                        .HasColumnType("text");

                    b.HasKey("PartitionKey", "RowKey");

                    b.ToTable("EventLog");
                });

            modelBuilder.Entity("Landedex.Entities.FreeEmail", b =>
                {
                    b.Property<string>("Domain")
                        .HasColumnType("character varying(100)")
                        .HasMaxLength(100);

                    b.Property<bool>("Disposable")
                        .HasColumnType("boolean");

                    b.Property<bool>("Sha1")
                        .HasColumnType("boolean");

                    b.HasKey("Domain");

                    b.ToTable("FreeEmails");
                });

            modelBuilder.Entity("Landedex.Entities.GitHubAppInstallation", b =>
                {
                    b.Property<int>("GitHubAppInstallationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<string>("AvatarUrl")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("InstallationId")
                        .HasColumnType("integer");

                    b.Property<int>("TargetId")
                        .HasColumnType("integer");

                    b.Property<string>("TargetName")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<string>("TargetType")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("GitHubAppInstallationId");

                    b.HasIndex("AccountId");

                    b.HasIndex("InstallationId");

                    b.HasIndex("TargetName");

                    b.ToTable("GitHubAppInstallations");
                });

            modelBuilder.Entity("Landedex.Entities.GitHubMarketplacePurchase", b =>
                {
                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset>("EffectiveDate")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("GitHubAccountId")
                        .HasColumnType("integer");

                    b.Property<string>("GitHubAccountLogin")
                        .HasColumnType("text");

                    b.Property<string>("GitHubAccountType")
                        .HasColumnType("text");

                    b.Property<string>("GitHubBillingCycle")
                        .HasColumnType("text");

                    b.Property<int>("GitHubPlanId")
                        .HasColumnType("integer");

                    b.Property<int>("SenderId")
                        .HasColumnType("integer");

                    b.Property<string>("SenderLogin")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("AccountId");

                    b.ToTable("GitHubMarketplacePurchases");
                });

            modelBuilder.Entity("Landedex.Entities.GitHubTeam", b =>
                {
                    b.Property<int>("GitHubTeamId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("RoleId")
                        .HasColumnType("integer");

                    b.Property<int>("TeamId")
                        .HasColumnType("integer");

                    b.Property<string>("TeamName")
                        .HasColumnType("CITEXT");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("GitHubTeamId");

                    b.HasIndex("AccountId");

                    b.HasIndex("RoleId");

                    b.HasIndex("TeamId");

                    b.ToTable("GitHubTeams");
                });

            modelBuilder.Entity("Landedex.Entities.Job", b =>
                {
                    b.Property<string>("JobId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<bool>("AllowCancellation")
                        .HasColumnType("boolean");

                    b.Property<string>("ConfigFileName")
                        .HasColumnType("text");

                    b.Property<string>("ConsoleFileName")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("DependsOnGroupNames")
                        .HasColumnType("CITEXT");

                    b.Property<bool>("DetailsInCloudStorage")
                        .HasColumnType("boolean");

                    b.Property<System.DateTimeOffset?>("Finished")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("GroupName")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(128);

                    b.Property<string>("LogFileName")
                        .HasColumnType("text");

                    b.Property<int?>("MessagesError")
                        .HasColumnType("integer");

                    b.Property<int?>("MessagesTotal")
                        .HasColumnType("integer");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT");

                    b.Property<System.DateTimeOffset?>("Started")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Status")
                        .HasColumnType("character varying(20)")
                        .HasMaxLength(20);

                    b.Property<int>("Timeout")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("JobId");

                    b.ToTable("Jobs");
                });

            modelBuilder.Entity("Landedex.Entities.JobMessage", b =>
                {
                    b.Property<int>("JobMessageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<string>("Category")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Details")
                        .HasColumnType("text");

                    b.Property<string>("JobId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<string>("Message")
                        .HasColumnType("text");

                    b.HasKey("JobMessageId");

                    b.HasIndex("JobId");

                    b.ToTable("JobMessages");
                });

            modelBuilder.Entity("Landedex.Entities.Newsletter", b =>
                {
                    b.Property<int>("NewsletterId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<string>("Body")
                        .HasColumnType("text");

                    b.Property<System.DateTime>("CreatedDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<string>("Subject")
                        .HasColumnType("text");

                    b.HasKey("NewsletterId");

                    b.ToTable("Newsletters");
                });

            modelBuilder.Entity("Landedex.Entities.NuGetFeed", b =>
                {
                    b.Property<int>("NuGetFeedId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<string>("ApiKey")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("FeedId")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT");

                    b.Property<int?>("ProjectId")
                        .HasColumnType("integer");

                    b.Property<bool>("PublishingEnabled")
                        .HasColumnType("boolean");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("NuGetFeedId");

                    b.HasIndex("AccountId");

                    b.HasIndex("FeedId")
                        .IsUnique();

                    b.HasIndex("ProjectId");

                    b.ToTable("NuGetFeeds");
                });

            modelBuilder.Entity("Landedex.Entities.NuGetFeedPackage", b =>
                {
                    b.Property<int>("NuGetFeedId")
                        .HasColumnType("integer");

                    b.Property<int>("NuGetPackageId")
                        .HasColumnType("integer");

                    b.HasKey("NuGetFeedId", "NuGetPackageId");

                    b.HasIndex("NuGetPackageId");

                    b.ToTable("NuGetFeedPackages");
                });

            modelBuilder.Entity("Landedex.Entities.NuGetPackage", b =>
                {
                    b.Property<int>("NuGetPackageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int?>("ArtifactId")
                        .HasColumnType("integer");

                    b.Property<int?>("ArtifactStorageId")
                        .HasColumnType("integer");

                    b.Property<string>("Authors")
                        .HasColumnType("text");

                    b.Property<string>("Copyright")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Dependencies")
                        .HasColumnType("text");

                    b.Property<string>("Description")
                        .HasColumnType("text");

                    b.Property<int>("DownloadCount")
                        .HasColumnType("integer");

                    b.Property<string>("IconUrl")
                        .HasColumnType("text");

                    b.Property<string>("Id")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

                    b.Property<bool>("IsAbsoluteLatestVersion")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsLatestVersion")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsPrerelease")
                        .HasColumnType("boolean");

                    b.Property<string>("Language")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("LastUpdated")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("LicenseUrl")
                        .HasColumnType("text");

                    b.Property<bool>("Listed")
                        .HasColumnType("boolean");

                    b.Property<string>("MinClientVersion")
                        .HasColumnType("text");

                    b.Property<string>("Owners")
                        .HasColumnType("text");

                    b.Property<string>("PackageHash")
                        .HasColumnType("text");

                    b.Property<string>("PackageHashAlgorithm")
                        .HasColumnType("text");

                    b.Property<long>("PackageSize")
                        .HasColumnType("bigint");

                    b.Property<string>("ProjectUrl")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("Published")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("ReleaseNotes")
                        .HasColumnType("text");

                    b.Property<string>("ReportAbuseUrl")
                        .HasColumnType("text");

                    b.Property<bool>("RequireLicenseAcceptance")
                        .HasColumnType("boolean");

                    b.Property<string>("StoragePath")
                        .HasColumnType("text");

                    b.Property<string>("Summary")
                        .HasColumnType("text");

                    b.Property<string>("SupportedFrameworks")
                        .HasColumnType("text");

                    b.Property<string>("Tags")
                        .HasColumnType("CITEXT");

                    b.Property<string>("Title")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Version")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

                    b.Property<int>("VersionDownloadCount")
                        .HasColumnType("integer");

                    b.Property<long>("VersionNumber")
                        .HasColumnType("bigint");

                    b.Property<string>("VersionSpecial")
                        .HasColumnType("text");

                    b.HasKey("NuGetPackageId");

                    b.HasIndex("ArtifactId");

                    b.HasIndex("ArtifactStorageId");

                    b.HasIndex("Id", "Version", "VersionNumber", "IsPrerelease", "IsAbsoluteLatestVersion", "IsLatestVersion");

                    b.ToTable("NuGetPackages");
                });

            modelBuilder.Entity("Landedex.Entities.Plan", b =>
                {
                    b.Property<string>("PlanId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<string>("AccountQuotas")
                        .HasColumnType("text");

                    b.Property<int>("ArtifactStorageSize")
                        .HasColumnType("integer");

                    b.Property<int>("BuildCacheSize")
                        .HasColumnType("integer");

                    b.Property<string>("BuildCloudName")
                        .HasColumnType("text");

                    b.Property<string>("BuildQuotas")
                        .HasColumnType("text");

                    b.Property<int>("BuildTimeoutMinutes")
                        .HasColumnType("integer");

                    b.Property<int>("ConcurrentJobs")
                        .HasColumnType("integer");

                    b.Property<int?>("DefaultBuildWorkerImageId")
                        .HasColumnType("integer");

                    b.Property<int?>("GitHubPlanId")
                        .HasColumnType("integer");

                    b.Property<string>("Interval")
                        .HasColumnType("text");

                    b.Property<bool>("IsEnterprise")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT");

                    b.Property<int>("OrgsNumber")
                        .HasColumnType("integer");

                    b.Property<decimal>("Price")
                        .HasColumnType("numeric");

                    b.Property<int>("PrivateCloudConcurrentJobs")
                        .HasColumnType("integer");

                    b.Property<int>("PrivateProjectsLimit")
                        .HasColumnType("integer");

                    b.Property<bool>("PrivateRepositoriesAllowed")
                        .HasColumnType("boolean");

                    b.Property<int>("PrivateRepositoriesLimit")
                        .HasColumnType("integer");

                    b.Property<bool>("ScheduledBuildsAllowed")
                        .HasColumnType("boolean");

                    b.Property<int>("TrialBuildsNumber")
                        .HasColumnType("integer");

                    b.Property<int>("UsersNumber")
                        .HasColumnType("integer");

                    b.Property<string>("WorkerConfig")
                        .HasColumnType("text");

                    b.HasKey("PlanId");

                    b.HasIndex("DefaultBuildWorkerImageId");

                    b.ToTable("Plans");
                });

            modelBuilder.Entity("Landedex.Entities.PlanUpgrade", b =>
                {
                    b.Property<string>("PlanId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<string>("UpgradePlanId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<int>("SortOrder")
                        .HasColumnType("integer");

                    b.HasKey("PlanId", "UpgradePlanId");

                    b.HasIndex("UpgradePlanId");

                    b.ToTable("PlanUpgrades");
                });

            modelBuilder.Entity("Landedex.Entities.Project", b =>
                {
                    b.Property<int>("ProjectId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<bool>("AlwaysBuildClosedPullRequests")
                        .HasColumnType("boolean");

                    b.Property<int?>("BuildPriority")
                        .HasColumnType("integer");

                    b.Property<int?>("BuildTimeout")
                        .HasColumnType("integer");

                    b.Property<string>("CommitStatusContextName")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int?>("CurrentBuildId")
                        .HasColumnType("integer");

                    b.Property<string>("CustomYmlName")
                        .HasColumnType("text");

                    b.Property<bool>("DisablePullRequestWebhooks")
                        .HasColumnType("boolean");

                    b.Property<bool>("DisablePushWebhooks")
                        .HasColumnType("boolean");

                    b.Property<bool>("EnableDeploymentInPullRequests")
                        .HasColumnType("boolean");

                    b.Property<bool>("EnableSecureVariablesInPullRequests")
                        .HasColumnType("boolean");

                    b.Property<bool>("EnableSecureVariablesInPullRequestsFromSameRepo")
                        .HasColumnType("boolean");

                    b.Property<bool>("IgnoreLandedexYml")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsDisabled")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsGitHubApp")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsPrivateRepository")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<int>("NextBuildNumber")
                        .HasColumnType("integer");

                    b.Property<string>("RepositoryAuthentication")
                        .HasColumnType("text");

                    b.Property<string>("RepositoryBranch")
                        .HasColumnType("text");

                    b.Property<string>("RepositoryName")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(300);

                    b.Property<string>("RepositoryPassword")
                        .HasColumnType("text");

                    b.Property<string>("RepositoryScm")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(30);

                    b.Property<string>("RepositoryType")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(30);

                    b.Property<string>("RepositoryUsername")
                        .HasColumnType("text");

                    b.Property<bool>("RollingBuilds")
                        .HasColumnType("boolean");

                    b.Property<bool>("RollingBuildsDoNotCancelRunningBuilds")
                        .HasColumnType("boolean");

                    b.Property<bool>("RollingBuildsOnlyForPullRequests")
                        .HasColumnType("boolean");

                    b.Property<bool>("SaveBuildCacheInPullRequests")
                        .HasColumnType("boolean");

                    b.Property<string>("ScheduleCorrelationId")
                        .HasColumnType("text");

                    b.Property<string>("ScheduleCrontabExpression")
                        .HasColumnType("text");

                    b.Property<bool>("SkipBranchesWithoutLandedexYml")
                        .HasColumnType("boolean");

                    b.Property<string>("Slug")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<string>("StatusBadgeId")
                        .HasColumnType("character varying(50)")
                        .HasMaxLength(50);

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("VersionFormat")
                        .HasColumnType("text");

                    b.Property<string>("WebhookId")
                        .HasColumnType("character varying(50)")
                        .HasMaxLength(50);

                    b.HasKey("ProjectId");

                    b.HasIndex("CurrentBuildId");

                    b.HasIndex("IsDeleted");

                    b.HasIndex("Name");

                    b.HasIndex("RepositoryName");

                    b.HasIndex("RepositoryScm");

                    b.HasIndex("RepositoryType");

                    b.HasIndex("StatusBadgeId");

                    b.HasIndex("WebhookId");

                    b.HasIndex("AccountId", "Slug")
                        .IsUnique();

                    b.ToTable("Projects");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectAccessRight", b =>
                {
                    b.Property<int>("ProjectId")
                        .HasColumnType("integer");

                    b.Property<int>("RoleId")
                        .HasColumnType("integer");

                    b.Property<string>("RightName")
                        .HasColumnType("character varying(30)")
                        .HasMaxLength(30);

                    b.Property<bool>("Allowed")
                        .HasColumnType("boolean");

                    b.HasKey("ProjectId", "RoleId", "RightName");

                    b.HasIndex("RoleId");

                    b.ToTable("ProjectAccessRights");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectDeployKey", b =>
                {
                    b.Property<int>("ProjectId")
                        .HasColumnType("integer");

                    b.Property<string>("PrivateKey")
                        .HasColumnType("text");

                    b.Property<string>("PublicKey")
                        .HasColumnType("text");

                    b.HasKey("ProjectId");

                    b.ToTable("ProjectDeployKeys");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectRetentionPolicy", b =>
                {
                    b.Property<int>("ProjectId")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("DeleteBuildsOlderThanDays")
                        .HasColumnType("integer");

                    b.Property<bool>("DisableRetentionPolicy")
                        .HasColumnType("boolean");

                    b.Property<string>("ExceptBranchBuilds")
                        .HasColumnType("text");

                    b.Property<string>("ExceptBuildsWithMessage")
                        .HasColumnType("text");

                    b.Property<bool>("ExceptBuildsWithNugetPackages")
                        .HasColumnType("boolean");

                    b.Property<bool>("ExceptDeployedBuilds")
                        .HasColumnType("boolean");

                    b.Property<string>("ExceptTagBuilds")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("ProjectId");

                    b.ToTable("ProjectRetentionPolicies");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectTag", b =>
                {
                    b.Property<int>("ProjectTagId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(30);

                    b.Property<int>("ProjectId")
                        .HasColumnType("integer");

                    b.HasKey("ProjectTagId");

                    b.HasIndex("Name");

                    b.HasIndex("ProjectId");

                    b.ToTable("ProjectTags");
                });

            modelBuilder.Entity("Landedex.Entities.QueueMessage", b =>
                {
                    b.Property<string>("MessageId")
                        .HasColumnType("character varying(36)")
                        .HasMaxLength(36);

                    b.Property<string>("Body")
                        .HasColumnType("text");

                    b.Property<string>("Properties")
                        .HasColumnType("text");

                    b.Property<string>("QueueName")
                        .IsRequired()
                        .HasColumnType("character varying(50)")
                        .HasMaxLength(50);

                    b.Property<System.DateTimeOffset>("ScheduledEnqueue")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("MessageId");

                    b.ToTable("QueueMessages");
                });

            modelBuilder.Entity("Landedex.Entities.Role", b =>
                {
                    b.Property<int>("RoleId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("IsSystem")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<string>("PermissionsJson")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("RoleId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("Roles");
                });

            modelBuilder.Entity("Landedex.Entities.Schedule", b =>
                {
                    b.Property<int>("ScheduleId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<string>("CorrelationId")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("CrontabExpression")
                        .HasColumnType("text");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<System.DateTimeOffset?>("LastRun")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<System.DateTimeOffset?>("NextRun")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("ScheduleJobParametersJson")
                        .HasColumnType("text");

                    b.Property<string>("ScheduleJobType")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("ScheduleId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("Schedules");
                });

            modelBuilder.Entity("Landedex.Entities.ServerActivation", b =>
                {
                    b.Property<int>("ServerActivationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<string>("ClientIP")
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("OperatingSystem")
                        .HasColumnType("text");

                    b.HasKey("ServerActivationId");

                    b.ToTable("ServerActivations");
                });

            modelBuilder.Entity("Landedex.Entities.SpamEmail", b =>
                {
                    b.Property<string>("Domain")
                        .HasColumnType("character varying(100)")
                        .HasMaxLength(100);

                    b.HasKey("Domain");

                    b.ToTable("SpamEmails");
                });

            modelBuilder.Entity("Landedex.Entities.SystemSetting", b =>
                {
                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(128);

                    b.Property<string>("Type")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(128);

                    b.Property<string>("Value")
                        .HasColumnType("text");

                    b.HasKey("Name", "Type");

                    b.ToTable("SystemSettings");
                });

            modelBuilder.Entity("Landedex.Entities.User", b =>
                {
                    b.Property<int>("UserId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                    b.Property<string>("ApiToken")
                        .HasColumnType("character varying(200)")
                        .HasMaxLength(200);

                    b.Property<System.DateTimeOffset?>("ApiTokenGenerated")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("BitBucketUsername")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(256);

                    b.Property<string>("EmailVerificationToken")
                        .HasColumnType("character varying(50)")
                        .HasMaxLength(50);

                    b.Property<System.DateTime?>("EmailVerificationTokenIssued")
                        .HasColumnType("timestamp without time zone");

                    b.Property<string>("FailedBuildNotification")
                        .HasColumnType("text");

                    b.Property<string>("FailedDeploymentNotification")
                        .HasColumnType("text");

                    b.Property<string>("FullName")
                        .IsRequired()
                        .HasColumnType("CITEXT");

                    b.Property<string>("GitHubEnterpriseUsername")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<string>("GitHubUsername")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<string>("GitLabUserId")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<string>("LastIPAddress")
                        .HasColumnType("character varying(50)")
                        .HasMaxLength(50);

                    b.Property<bool>("NotifyWhenBuildStatusChangedOnly")
                        .HasColumnType("boolean");

                    b.Property<bool>("NotifyWhenDeploymentStatusChangedOnly")
                        .HasColumnType("boolean");

                    b.Property<int>("PageSize")
                        .HasColumnType("integer");

                    b.Property<string>("Password")
                        .HasColumnType("text");

                    b.Property<string>("ResetPasswordToken")
                        .HasColumnType("text");

                    b.Property<System.DateTime?>("ResetPasswordTokenIssued")
                        .HasColumnType("timestamp without time zone");

                    b.Property<string>("Salt")
                        .HasColumnType("text");

                    b.Property<string>("StashUsername")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<string>("SuccessfulBuildNotification")
                        .HasColumnType("text");

                    b.Property<string>("SuccessfulDeploymentNotification")
                        .HasColumnType("text");

                    b.Property<bool>("TwoFactorAuthEnabled")
                        .HasColumnType("boolean");

                    b.Property<string>("TwoFactorAuthKey")
                        .HasColumnType("text");

                    b.Property<string>("TwoFactorAuthRecoveryCodes")
                        .HasColumnType("text");

                    b.Property<bool>("UnverifiedEmail")
                        .HasColumnType("boolean");

                    b.Property<System.DateTimeOffset?>("Updated")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("VerificationEmailIPAddress")
                        .HasColumnType("text");

                    b.Property<string>("VsoUsername")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

                    b.HasKey("UserId");

                    b.HasIndex("ApiToken")
                        .IsUnique()
                        .HasFilter("\"ApiToken\" IS NOT NULL");

                    b.HasIndex("BitBucketUsername")
                        .IsUnique()
                        .HasFilter("\"BitBucketUsername\" IS NOT NULL");

                    b.HasIndex("Email")
                        .IsUnique();

                    b.HasIndex("EmailVerificationToken")
                        .IsUnique()
                        .HasFilter("\"EmailVerificationToken\" IS NOT NULL");

                    b.HasIndex("GitHubEnterpriseUsername")
                        .IsUnique()
                        .HasFilter("\"GitHubEnterpriseUsername\" IS NOT NULL");

                    b.HasIndex("GitHubUsername")
                        .IsUnique()
                        .HasFilter("\"GitHubUsername\" IS NOT NULL");

                    b.HasIndex("GitLabUserId")
                        .IsUnique()
                        .HasFilter("\"GitLabUserId\" IS NOT NULL");

                    b.HasIndex("StashUsername")
                        .IsUnique()
                        .HasFilter("\"StashUsername\" IS NOT NULL");

                    b.HasIndex("VsoUsername")
                        .IsUnique()
                        .HasFilter("\"VsoUsername\" IS NOT NULL");

                    b.ToTable("Users");
                });

            modelBuilder.Entity("Landedex.Entities.UserInvitation", b =>
                {
                    b.Property<string>("UserInvitationId")
                        .HasColumnType("character varying(30)")
                        .HasMaxLength(30);

                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Email")
                        .HasColumnType("CITEXT");

                    b.Property<int>("RoleId")
                        .HasColumnType("integer");

                    b.HasKey("UserInvitationId");

                    b.HasIndex("AccountId");

                    b.HasIndex("RoleId");

                    b.ToTable("UserInvitations");
                });

            modelBuilder.Entity("Landedex.Entities.Account", b =>
                {
                    b.HasOne("Landedex.Entities.BuildWorkerImage", "DefaultBuildWorkerImage")
                        .WithMany()
                        .HasForeignKey("DefaultBuildWorkerImageId");

                    b.HasOne("Landedex.Entities.Plan", "Plan")
                        .WithMany()
                        .HasForeignKey("PlanId");
                });

            modelBuilder.Entity("Landedex.Entities.AccountQueuedJob", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("QueuedJobs")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.Build", "Build")
                        .WithMany()
                        .HasForeignKey("BuildId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany()
                        .HasForeignKey("JobId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.AccountRetentionPolicy", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithOne("AccountRetentionPolicy")
                        .HasForeignKey("Landedex.Entities.AccountRetentionPolicy", "AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.AccountUser", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("Users")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.GitHubTeam", "GitHubTeam")
                        .WithMany("Members")
                        .HasForeignKey("GitHubTeamId");

                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany("Members")
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.User", "User")
                        .WithMany("Accounts")
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Artifact", b =>
                {
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany("Artifacts")
                        .HasForeignKey("BuildJobId");
                });

            modelBuilder.Entity("Landedex.Entities.ArtifactStorage", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.BuildEnvironment", "BuildEnvironment")
                        .WithMany("ArtifactStorages")
                        .HasForeignKey("BuildEnvironmentId");
                });

            modelBuilder.Entity("Landedex.Entities.ArtifactStorageSettings", b =>
                {
                    b.HasOne("Landedex.Entities.ArtifactStorage", "ArtifactStorage")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.ArtifactStorageSettings", "ArtifactStorageId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Build", b =>
                {
                    b.HasOne("Landedex.Entities.BuildBranch", "BuildBranch")
                        .WithMany()
                        .HasForeignKey("BuildBranchId");

                    b.HasOne("Landedex.Entities.BuildPullRequest", "BuildPullRequest")
                        .WithMany()
                        .HasForeignKey("BuildPullRequestId");

                    b.HasOne("Landedex.Entities.BuildTag", "BuildTag")
                        .WithMany()
                        .HasForeignKey("BuildTagId");

                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("Builds")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildBranch", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildCache", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.BuildEnvironment", "BuildEnvironment")
                        .WithMany("BuildCaches")
                        .HasForeignKey("BuildEnvironmentId");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCacheSettings", b =>
                {
                    b.HasOne("Landedex.Entities.BuildCache", "BuildCache")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.BuildCacheSettings", "BuildCacheId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloud", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.BuildEnvironment", "BuildEnvironment")
                        .WithMany("BuildClouds")
                        .HasForeignKey("BuildEnvironmentId");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudGroup", b =>
                {
                    b.HasOne("Landedex.Entities.BuildCloud", "BuildCloud")
                        .WithMany("Groups")
                        .HasForeignKey("BuildCloudId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudJob", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("RunningJobs")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.ArtifactStorage", "ArtifactStorage")
                        .WithMany()
                        .HasForeignKey("ArtifactStorageId");

                    b.HasOne("Landedex.Entities.BuildCache", "BuildCache")
                        .WithMany()
                        .HasForeignKey("BuildCacheId");

                    b.HasOne("Landedex.Entities.BuildCloud", "BuildCloud")
                        .WithMany("BuildJobs")
                        .HasForeignKey("BuildCloudId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.Build", "Build")
                        .WithMany()
                        .HasForeignKey("BuildId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.BuildWorkerImage", "BuildWorkerImage")
                        .WithMany()
                        .HasForeignKey("BuildWorkerImageId");

                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany()
                        .HasForeignKey("JobId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudSettings", b =>
                {
                    b.HasOne("Landedex.Entities.BuildCloud", "BuildCloud")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.BuildCloudSettings", "BuildCloudId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildConfiguration", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithOne("Configuration")
                        .HasForeignKey("Landedex.Entities.BuildConfiguration", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildEnvironment", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("BuildEnvironments")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildJob", b =>
                {
                    b.HasOne("Landedex.Entities.Build", "Build")
                        .WithMany("Jobs")
                        .HasForeignKey("BuildId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.BuildWorkerImage", "BuildWorkerImage")
                        .WithMany()
                        .HasForeignKey("BuildWorkerImageId");

                    b.HasOne("Landedex.Entities.Job", "Job")
                        .WithMany()
                        .HasForeignKey("JobId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobCompilationMessage", b =>
                {
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany("CompilationMessages")
                        .HasForeignKey("BuildJobId");
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobPerformanceCounter", b =>
                {
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithOne("PerformanceCounters")
                        .HasForeignKey("Landedex.Entities.BuildJobPerformanceCounter", "JobId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobTest", b =>
                {
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany("Tests")
                        .HasForeignKey("BuildJobId");
                });

            modelBuilder.Entity("Landedex.Entities.BuildMessage", b =>
                {
                    b.HasOne("Landedex.Entities.Build", "Build")
                        .WithMany("Messages")
                        .HasForeignKey("BuildId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildPullRequest", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildTag", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildWorkerImage", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId");

                    b.HasOne("Landedex.Entities.BuildEnvironment", "BuildEnvironment")
                        .WithMany("BuildWorkerImages")
                        .HasForeignKey("BuildEnvironmentId");
                });

            modelBuilder.Entity("Landedex.Entities.Deployment", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithMany("Deployments")
                        .HasForeignKey("DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany("Deployments")
                        .HasForeignKey("JobId");

                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironment", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("DeploymentEnvironments")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentAccessRight", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithMany("AccessRights")
                        .HasForeignKey("DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentProject", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithMany("Projects")
                        .HasForeignKey("DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("Environments")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentSettings", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.DeploymentEnvironmentSettings", "DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentTag", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithMany("Tags")
                        .HasForeignKey("DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentJob", b =>
                {
                    b.HasOne("Landedex.Entities.Deployment", "Deployment")
                        .WithMany("Jobs")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.Job", "Job")
                        .WithMany()
                        .HasForeignKey("JobId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentMessage", b =>
                {
                    b.HasOne("Landedex.Entities.Deployment", "Deployment")
                        .WithMany("Messages")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentSettings", b =>
                {
                    b.HasOne("Landedex.Entities.Deployment", "Deployment")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.DeploymentSettings", "DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.GitHubAppInstallation", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("GitHubAppInstallations")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.GitHubMarketplacePurchase", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithOne("GitHubMarketplacePurchase")
                        .HasForeignKey("Landedex.Entities.GitHubMarketplacePurchase", "AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.GitHubTeam", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("GitHubTeams")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.JobMessage", b =>
                {
                    b.HasOne("Landedex.Entities.Job", "Job")
                        .WithMany("Messages")
                        .HasForeignKey("JobId");
                });

            modelBuilder.Entity("Landedex.Entities.NuGetFeed", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("NuGetFeeds")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("NuGetFeeds")
                        .HasForeignKey("ProjectId");
                });

            modelBuilder.Entity("Landedex.Entities.NuGetFeedPackage", b =>
                {
                    b.HasOne("Landedex.Entities.NuGetFeed", "NuGetFeed")
                        .WithMany("Packages")
                        .HasForeignKey("NuGetFeedId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.NuGetPackage", "NuGetPackage")
                        .WithMany("Feeds")
                        .HasForeignKey("NuGetPackageId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.NuGetPackage", b =>
                {
                    b.HasOne("Landedex.Entities.Artifact", "Artifact")
                        .WithMany("NuGetPackages")
                        .HasForeignKey("ArtifactId");

                    b.HasOne("Landedex.Entities.ArtifactStorage", "ArtifactStorage")
                        .WithMany()
                        .HasForeignKey("ArtifactStorageId");
                });

            modelBuilder.Entity("Landedex.Entities.Plan", b =>
                {
                    b.HasOne("Landedex.Entities.BuildWorkerImage", "DefaultBuildWorkerImage")
                        .WithMany()
                        .HasForeignKey("DefaultBuildWorkerImageId");
                });

            modelBuilder.Entity("Landedex.Entities.PlanUpgrade", b =>
                {
                    b.HasOne("Landedex.Entities.Plan", "Plan")
                        .WithMany()
                        .HasForeignKey("PlanId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.Plan", "UpgradePlan")
                        .WithMany()
                        .HasForeignKey("UpgradePlanId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Project", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("Projects")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.Build", "CurrentBuild")
                        .WithMany()
                        .HasForeignKey("CurrentBuildId");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectAccessRight", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("AccessRights")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.ProjectDeployKey", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithOne("RepositoryDeployKey")
                        .HasForeignKey("Landedex.Entities.ProjectDeployKey", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.ProjectRetentionPolicy", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithOne("ProjectRetentionPolicy")
                        .HasForeignKey("Landedex.Entities.ProjectRetentionPolicy", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.ProjectTag", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("Tags")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Role", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("Roles")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Schedule", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.UserInvitation", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("UserInvitations")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
