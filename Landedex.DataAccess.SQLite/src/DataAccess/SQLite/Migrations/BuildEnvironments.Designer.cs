using System;
using Landedex.DataAccess;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Landedex.DataAccess.SQLite.Migrations
{
    public partial class BuildEnvironments : Migration
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "3.1.2");

            modelBuilder.Entity("Landedex.Entities.Account", b =>
                {
                    b.Property<int>("AccountId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AccountQuotas")
                        .HasColumnType("TEXT");

                    b.Property<bool>("AllowArtifactStorageOverride")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AllowBuildCacheOverride")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AllowBuildCloudOverride")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AllowCustomBuildEnvironment")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AllowedBuildClouds")
                        .HasColumnType("TEXT");

                    b.Property<int>("ArtifactStorageSize")
                        .HasColumnType("INTEGER");

                    b.Property<string>("BillingAddress")
                        .HasColumnType("TEXT");

                    b.Property<string>("BillingCity")
                        .HasColumnType("TEXT");

                    b.Property<string>("BillingCountry")
                        .HasColumnType("TEXT");

                    b.Property<string>("BillingEmail")
                        .HasColumnType("TEXT COLLATE NOCASE");

                    b.Property<string>("BillingState")
                        .HasColumnType("TEXT");

                    b.Property<string>("BillingZip")
                        .HasColumnType("TEXT");

                    b.Property<string>("BitBucketAuthorizationJson")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Blocked")
                        .HasColumnType("INTEGER");

                    b.Property<int>("BuildCacheSize")
                        .HasColumnType("INTEGER");

                    b.Property<string>("BuildCloudName")
                        .HasColumnType("TEXT");

                    b.Property<string>("BuildQuotas")
                        .HasColumnType("TEXT");

                    b.Property<int>("BuildTimeoutMinutes")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("CancellationDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("CompanyName")
                        .HasColumnType("TEXT COLLATE NOCASE");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<string>("CustomerId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<int?>("DefaultBuildWorkerImageId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("DeploymentTimeoutMinutes")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DisabledLoginMethods")
                        .HasColumnType("TEXT");

                    b.Property<string>("EncryptionKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("EnterpriseLicenseId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<string>("FeatureFlags")
                        .HasColumnType("TEXT");

                    b.Property<string>("GitHubAuthorizationJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("GitHubEnterpriseAuthorizationJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("GitLabAuthorizationJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("GitLabEnterpriseAuthorizationJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("GiteaAuthorizationJson")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsAdmin")
                        .HasColumnType("INTEGER");

                    b.Property<string>("KilnAuthorizationJson")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ManualPayments")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(200);

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("PlanEnd")
                        .HasColumnType("TEXT");

                    b.Property<string>("PlanId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<DateTimeOffset>("PlanStart")
                        .HasColumnType("TEXT");

                    b.Property<string>("PlanStatus")
                        .HasColumnType("TEXT");

                    b.Property<string>("RegistrationIPAddress")
                        .HasColumnType("TEXT");

                    b.Property<bool>("RequireTwoFactorAuth")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ScheduledBuildsAllowed")
                        .HasColumnType("INTEGER");

                    b.Property<string>("StashAuthorizationJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("TimeZoneId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Unpaid")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Unverified")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.Property<string>("VatNumber")
                        .HasColumnType("TEXT");

                    b.Property<string>("VsoAuthorizationJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("WebhookId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<string>("WorkerConfig")
                        .HasColumnType("TEXT");

                    b.HasKey("AccountId");

                    b.HasIndex("CustomerId")
                        .IsUnique()
                        .HasFilter("CustomerId IS NOT NULL");

                    b.HasIndex("DefaultBuildWorkerImageId");

                    b.HasIndex("EnterpriseLicenseId")
                        .IsUnique()
                        .HasFilter("EnterpriseLicenseId IS NOT NULL");

                    b.HasIndex("Name")
                        .IsUnique();

                    b.HasIndex("PlanId");

                    b.HasIndex("WebhookId")
                        .IsUnique()
                        .HasFilter("WebhookId IS NOT NULL");

                    b.ToTable("Accounts");
                });

            modelBuilder.Entity("Landedex.Entities.AccountQueuedJob", b =>
                {
                    b.Property<string>("JobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ArtifactStorageOverride")
                        .HasColumnType("TEXT");

                    b.Property<string>("BackupCloudOverride")
                        .HasColumnType("TEXT");

                    b.Property<int>("BuildId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BuildPriority")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CacheOverride")
                        .HasColumnType("TEXT");

                    b.Property<string>("CloudOverride")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImageOverride")
                        .HasColumnType("TEXT");

                    b.Property<int?>("MaxJobsPerGroup")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("MaxJobsPerProject")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.HasKey("JobId");

                    b.HasIndex("AccountId");

                    b.HasIndex("BuildId");

                    b.HasIndex("ProjectId");

                    b.ToTable("AccountQueuedJobs");
                });

            modelBuilder.Entity("Landedex.Entities.AccountRetentionPolicy", b =>
                {
                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<int>("DeleteBuildsOlderThanDays")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("DeleteNuGetPackagesOlderThanDays")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ExceptBranchBuilds")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExceptBuildsWithMessage")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ExceptBuildsWithNugetPackages")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ExceptDeployedBuilds")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ExceptNuGetPackageIds")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExceptTagBuilds")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("AccountId");

                    b.ToTable("AccountRetentionPolicies");
                });

            modelBuilder.Entity("Landedex.Entities.AccountUser", b =>
                {
                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UserId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ApiToken")
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<DateTimeOffset?>("ApiTokenGenerated")
                        .HasColumnType("TEXT");

                    b.Property<string>("FailedBuildNotification")
                        .HasColumnType("TEXT");

                    b.Property<string>("FailedDeploymentNotification")
                        .HasColumnType("TEXT");

                    b.Property<int?>("GitHubTeamId")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsCollaborator")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsOwner")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("NotifyWhenBuildStatusChangedOnly")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("NotifyWhenDeploymentStatusChangedOnly")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RoleId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SuccessfulBuildNotification")
                        .HasColumnType("TEXT");

                    b.Property<string>("SuccessfulDeploymentNotification")
                        .HasColumnType("TEXT");

                    b.HasKey("AccountId", "UserId");

                    b.HasIndex("ApiToken")
                        .IsUnique()
                        .HasFilter("ApiToken IS NOT NULL");

                    b.HasIndex("GitHubTeamId");

                    b.HasIndex("RoleId");

                    b.HasIndex("UserId");

                    b.ToTable("AccountUsers");
                });

            modelBuilder.Entity("Landedex.Entities.Artifact", b =>
                {
                    b.Property<int>("ArtifactId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("BuildJobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<string>("FileName")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(255);

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsProcessedDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE");

                    b.Property<long?>("Size")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Type")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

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
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BuildEnvironmentId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    b.Property<string>("StorageType")
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("ArtifactStorageId");

                    b.HasIndex("BuildEnvironmentId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("ArtifactStorages");
                });

            modelBuilder.Entity("Landedex.Entities.ArtifactStorageSettings", b =>
                {
                    b.Property<int>("ArtifactStorageId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SettingsJson")
                        .HasColumnType("TEXT");

                    b.HasKey("ArtifactStorageId");

                    b.ToTable("ArtifactStorageSettings");
                });

            modelBuilder.Entity("Landedex.Entities.BlacklistedIP", b =>
                {
                    b.Property<string>("Address")
                        .HasColumnType("TEXT")
                        .HasMaxLength(16);

                    b.HasKey("Address");

                    b.ToTable("BlacklistedIPs");
                });

            modelBuilder.Entity("Landedex.Entities.Build", b =>
                {
                    b.Property<int>("BuildId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AuthorEmail")
                        .HasColumnType("TEXT");

                    b.Property<string>("AuthorName")
                        .HasColumnType("TEXT");

                    b.Property<string>("AuthorUsername")
                        .HasColumnType("TEXT");

                    b.Property<string>("Branch")
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<int?>("BuildBranchId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("BuildNumber")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BuildPullRequestId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BuildTagId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CommitId")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Committed")
                        .HasColumnType("TEXT");

                    b.Property<string>("CommitterEmail")
                        .HasColumnType("TEXT");

                    b.Property<string>("CommitterName")
                        .HasColumnType("TEXT");

                    b.Property<string>("CommitterUsername")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ConfigureNuGetAccountSource")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ConfigureNuGetProjectSource")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<bool>("DisableNuGetPublishForOctopusPackages")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DisableNuGetPublishOnPullRequests")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("FastFinish")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("Finished")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Message")
                        .HasColumnType("TEXT");

                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PullRequestHeadBranch")
                        .HasColumnType("TEXT");

                    b.Property<string>("PullRequestHeadCommitId")
                        .HasColumnType("TEXT");

                    b.Property<string>("PullRequestHeadRepository")
                        .HasColumnType("TEXT");

                    b.Property<string>("PullRequestId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(20);

                    b.Property<string>("PullRequestName")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Started")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .HasColumnType("TEXT")
                        .HasMaxLength(20);

                    b.Property<string>("Tag")
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.Property<string>("Version")
                        .HasColumnType("TEXT")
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
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("FirstBuilt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("LastBuilt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(200);

                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.HasKey("BuildBranchId");

                    b.HasIndex("Name");

                    b.HasIndex("ProjectId");

                    b.ToTable("BuildBranches");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCache", b =>
                {
                    b.Property<int>("BuildCacheId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BuildEnvironmentId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CacheType")
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("BuildCacheId");

                    b.HasIndex("BuildEnvironmentId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("BuildCaches");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCacheSettings", b =>
                {
                    b.Property<int>("BuildCacheId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SettingsJson")
                        .HasColumnType("TEXT");

                    b.HasKey("BuildCacheId");

                    b.ToTable("BuildCacheSettings");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloud", b =>
                {
                    b.Property<int>("BuildCloudId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ArtifactStorageName")
                        .HasColumnType("TEXT");

                    b.Property<string>("BuildCacheName")
                        .HasColumnType("TEXT");

                    b.Property<int?>("BuildEnvironmentId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BusyWorkers")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CloudType")
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Disabled")
                        .HasColumnType("INTEGER");

                    b.Property<int>("FailedStartsCount")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("FailureAttempts")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("FailureBackoffTimeSeconds")
                        .HasColumnType("INTEGER");

                    b.Property<string>("GroupDistributionStrategy")
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<string>("HostAuthorizationToken")
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("JobStartAttempts")
                        .HasColumnType("INTEGER");

                    b.Property<string>("JobStartFailureFallbackCloudName")
                        .HasColumnType("TEXT");

                    b.Property<int?>("JobStartTimeoutSeconds")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("LastFailed")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("LastSeenOnline")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset?>("PlannedShutdownTime")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProvisionFallbackCloudName")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.Property<int>("WorkersCapacity")
                        .HasColumnType("INTEGER");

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
                        .HasColumnType("INTEGER");

                    b.Property<int>("BuildCloudId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(30);

                    b.HasKey("BuildCloudGroupId");

                    b.HasIndex("BuildCloudId");

                    b.HasIndex("Name");

                    b.ToTable("BuildCloudGroups");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudJob", b =>
                {
                    b.Property<string>("WorkerId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(40);

                    b.Property<int>("BuildCloudId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("JobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ArtifactStorageId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BuildCacheId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("BuildId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BuildWorkerImageId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CloudOrGroupName")
                        .HasColumnType("TEXT COLLATE NOCASE");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<int>("FailedStartsCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("GroupName")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(128);

                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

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
                        .HasColumnType("INTEGER");

                    b.Property<string>("SettingsJson")
                        .HasColumnType("TEXT");

                    b.HasKey("BuildCloudId");

                    b.ToTable("BuildCloudSettings");
                });

            modelBuilder.Entity("Landedex.Entities.BuildConfiguration", b =>
                {
                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ConfigurationJson")
                        .HasColumnType("TEXT");

                    b.HasKey("ProjectId");

                    b.ToTable("BuildConfigurations");
                });

            modelBuilder.Entity("Landedex.Entities.BuildEnvironment", b =>
                {
                    b.Property<int>("BuildEnvironmentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("BuildMinutesTotal")
                        .HasColumnType("INTEGER");

                    b.Property<int>("BuildMinutesUsed")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CloudRegion")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("CloudType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<int>("CustomImagesTotal")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskSize")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.Property<string>("VmSize")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("BuildEnvironmentId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("BuildEnvironments");
                });

            modelBuilder.Entity("Landedex.Entities.BuildJob", b =>
                {
                    b.Property<string>("JobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<bool>("AllowFailure")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ArtifactStorageId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ArtifactsStoragePath")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ArtifactsTotal")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BuildCacheId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BuildCloudId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("BuildId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BuildWorkerImageId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CompilationMessagesError")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CompilationMessagesTotal")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CompilationMessagesWarning")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("TestsFailed")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("TestsPassed")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("TestsTotal")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkerId")
                        .HasColumnType("TEXT")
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
                        .HasColumnType("INTEGER");

                    b.Property<string>("BuildJobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<string>("Category")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Column")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<string>("Details")
                        .HasColumnType("TEXT");

                    b.Property<string>("FileName")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Line")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Message")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectFileName")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectName")
                        .HasColumnType("TEXT");

                    b.HasKey("BuildJobCompilationMessageId");

                    b.HasIndex("BuildJobId");

                    b.ToTable("BuildJobCompilationMessages");
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobPerformanceCounter", b =>
                {
                    b.Property<string>("JobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<int>("CpuGuestRuntimeAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskReadBytesSecAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskReadBytesSecMax")
                        .HasColumnType("INTEGER");

                    b.Property<long>("DiskReadBytesTotal")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskReadIopsAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskReadIopsMax")
                        .HasColumnType("INTEGER");

                    b.Property<long>("DiskSizeBytesTotal")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskWriteBytesSecAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskWriteBytesSecMax")
                        .HasColumnType("INTEGER");

                    b.Property<long>("DiskWriteBytesTotal")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskWriteIopsAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskWriteIopsMax")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MemoryGuestVisibleMbytesAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MemoryGuestVisibleMbytesMax")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MemoryPressureAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MemoryPressureMax")
                        .HasColumnType("INTEGER");

                    b.Property<int>("NetworkReceivedBytesSecAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("NetworkReceivedBytesSecMax")
                        .HasColumnType("INTEGER");

                    b.Property<long>("NetworkReceivedBytesTotal")
                        .HasColumnType("INTEGER");

                    b.Property<int>("NetworkSentBytesSecAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("NetworkSentBytesSecMax")
                        .HasColumnType("INTEGER");

                    b.Property<long>("NetworkSentBytesTotal")
                        .HasColumnType("INTEGER");

                    b.HasKey("JobId");

                    b.ToTable("BuildJobPerformanceCounters");
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobTest", b =>
                {
                    b.Property<int>("BuildJobTestId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("BuildJobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<long?>("Duration")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorStackTrace")
                        .HasColumnType("TEXT");

                    b.Property<string>("FileName")
                        .HasColumnType("TEXT");

                    b.Property<string>("Framework")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<string>("Outcome")
                        .HasColumnType("TEXT");

                    b.Property<string>("StdErr")
                        .HasColumnType("TEXT");

                    b.Property<string>("StdOut")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("BuildJobTestId");

                    b.HasIndex("BuildJobId");

                    b.ToTable("BuildJobTests");
                });

            modelBuilder.Entity("Landedex.Entities.BuildMessage", b =>
                {
                    b.Property<int>("BuildMessageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("BuildId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Category")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<string>("Details")
                        .HasColumnType("TEXT");

                    b.Property<string>("Message")
                        .HasColumnType("TEXT");

                    b.HasKey("BuildMessageId");

                    b.HasIndex("BuildId");

                    b.ToTable("BuildMessages");
                });

            modelBuilder.Entity("Landedex.Entities.BuildPullRequest", b =>
                {
                    b.Property<int>("BuildPullRequestId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("FirstBuilt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Id")
                        .IsRequired()
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(20);

                    b.Property<DateTimeOffset>("LastBuilt")
                        .HasColumnType("TEXT");

                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Title")
                        .HasColumnType("TEXT COLLATE NOCASE")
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
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("FirstBuilt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("LastBuilt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(200);

                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.HasKey("BuildTagId");

                    b.HasIndex("Name");

                    b.HasIndex("ProjectId");

                    b.ToTable("BuildTags");
                });

            modelBuilder.Entity("Landedex.Entities.BuildWorkerImage", b =>
                {
                    b.Property<int>("BuildWorkerImageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int?>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("BuildCloudName")
                        .HasColumnType("TEXT");

                    b.Property<int?>("BuildEnvironmentId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("Created")
                        .HasColumnType("TEXT");

                    b.Property<int>("DisplayOrder")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsSystem")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(50);

                    b.Property<string>("OsType")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("BuildWorkerImageId");

                    b.HasIndex("AccountId");

                    b.HasIndex("BuildEnvironmentId");

                    b.ToTable("BuildWorkerImages");
                });

            modelBuilder.Entity("Landedex.Entities.Deployment", b =>
                {
                    b.Property<int>("DeploymentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<int>("DeploymentEnvironmentId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("Finished")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("JobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<int?>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("Started")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .HasColumnType("TEXT")
                        .HasMaxLength(20);

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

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
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<string>("EnvironmentAccessKey")
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    b.Property<int>("ProjectsMode")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Provider")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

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
                        .HasColumnType("INTEGER");

                    b.Property<int>("RoleId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RightName")
                        .HasColumnType("TEXT")
                        .HasMaxLength(30);

                    b.Property<bool>("Allowed")
                        .HasColumnType("INTEGER");

                    b.HasKey("DeploymentEnvironmentId", "RoleId", "RightName");

                    b.HasIndex("RoleId");

                    b.ToTable("DeploymentEnvironmentAccessRights");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentProject", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.HasKey("DeploymentEnvironmentId", "ProjectId");

                    b.HasIndex("ProjectId");

                    b.ToTable("DeploymentEnvironmentProjects");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentSettings", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SettingsJson")
                        .HasColumnType("TEXT");

                    b.HasKey("DeploymentEnvironmentId");

                    b.ToTable("DeploymentEnvironmentSettings");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentTag", b =>
                {
                    b.Property<int>("DeploymentEnvironmentTagId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("DeploymentEnvironmentId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(30);

                    b.HasKey("DeploymentEnvironmentTagId");

                    b.HasIndex("DeploymentEnvironmentId");

                    b.HasIndex("Name");

                    b.ToTable("DeploymentEnvironmentTags");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentJob", b =>
                {
                    b.Property<string>("JobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<int>("DeploymentId")
                        .HasColumnType("INTEGER");

                    b.HasKey("JobId");

                    b.HasIndex("DeploymentId");

                    b.ToTable("DeploymentJobs");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentMessage", b =>
                {
                    b.Property<int>("DeploymentMessageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Category")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Details")
                        .HasColumnType("TEXT");

                    b.Property<string>("Message")
                        .HasColumnType("TEXT");

                    b.HasKey("DeploymentMessageId");

                    b.HasIndex("DeploymentId");

                    b.ToTable("DeploymentMessages");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentSettings", b =>
                {
                    b.Property<int>("DeploymentId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SettingsJson")
                        .HasColumnType("TEXT");

                    b.HasKey("DeploymentId");

                    b.ToTable("DeploymentSettings");
                });

            modelBuilder.Entity("Landedex.Entities.EventLog", b =>
                {
                    b.Property<string>("PartitionKey")
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<string>("RowKey")
                        .HasColumnType("TEXT")
                        .HasMaxLength(30);

                    b.Property<string>("Category")
                        .HasColumnType("TEXT")
                        .HasMaxLength(15);

                    b.Property<string>("Details")
                        .HasColumnType("TEXT");

                    b.Property<string>("Message")
                        .HasColumnType("TEXT");

                    b.HasKey("PartitionKey", "RowKey");

                    b.ToTable("EventLog");
                });

            modelBuilder.Entity("Landedex.Entities.FreeEmail", b =>
                {
                    b.Property<string>("Domain")
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<bool>("Disposable")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Sha1")
                        .HasColumnType("INTEGER");

                    b.HasKey("Domain");

                    b.ToTable("FreeEmails");
                });

            modelBuilder.Entity("Landedex.Entities.GitHubAppInstallation", b =>
                {
                    b.Property<int>("GitHubAppInstallationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AvatarUrl")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<int>("InstallationId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TargetId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TargetName")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    b.Property<string>("TargetType")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("GitHubAppInstallationId");

                    b.HasIndex("AccountId");

                    b.HasIndex("InstallationId");

                    b.HasIndex("TargetName");

                    b.ToTable("GitHubAppInstallations");
                });

            modelBuilder.Entity("Landedex.Entities.GitHubMarketplacePurchase", b =>
                {
                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("EffectiveDate")
                        .HasColumnType("TEXT");

                    b.Property<int>("GitHubAccountId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("GitHubAccountLogin")
                        .HasColumnType("TEXT");

                    b.Property<string>("GitHubAccountType")
                        .HasColumnType("TEXT");

                    b.Property<string>("GitHubBillingCycle")
                        .HasColumnType("TEXT");

                    b.Property<int>("GitHubPlanId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SenderId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SenderLogin")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("AccountId");

                    b.ToTable("GitHubMarketplacePurchases");
                });

            modelBuilder.Entity("Landedex.Entities.GitHubTeam", b =>
                {
                    b.Property<int>("GitHubTeamId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<int>("RoleId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TeamId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TeamName")
                        .HasColumnType("TEXT COLLATE NOCASE");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("GitHubTeamId");

                    b.HasIndex("AccountId");

                    b.HasIndex("RoleId");

                    b.HasIndex("TeamId");

                    b.ToTable("GitHubTeams");
                });

            modelBuilder.Entity("Landedex.Entities.Job", b =>
                {
                    b.Property<string>("JobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<bool>("AllowCancellation")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ConfigFileName")
                        .HasColumnType("TEXT");

                    b.Property<string>("ConsoleFileName")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<string>("DependsOnGroupNames")
                        .HasColumnType("TEXT COLLATE NOCASE");

                    b.Property<bool>("DetailsInCloudStorage")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("Finished")
                        .HasColumnType("TEXT");

                    b.Property<string>("GroupName")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(128);

                    b.Property<string>("LogFileName")
                        .HasColumnType("TEXT");

                    b.Property<int?>("MessagesError")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("MessagesTotal")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE");

                    b.Property<DateTimeOffset?>("Started")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .HasColumnType("TEXT")
                        .HasMaxLength(20);

                    b.Property<int>("Timeout")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("JobId");

                    b.ToTable("Jobs");
                });

            modelBuilder.Entity("Landedex.Entities.JobMessage", b =>
                {
                    b.Property<int>("JobMessageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Category")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<string>("Details")
                        .HasColumnType("TEXT");

                    b.Property<string>("JobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<string>("Message")
                        .HasColumnType("TEXT");

                    b.HasKey("JobMessageId");

                    b.HasIndex("JobId");

                    b.ToTable("JobMessages");
                });

            modelBuilder.Entity("Landedex.Entities.Newsletter", b =>
                {
                    b.Property<int>("NewsletterId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Body")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("Subject")
                        .HasColumnType("TEXT");

                    b.HasKey("NewsletterId");

                    b.ToTable("Newsletters");
                });

            modelBuilder.Entity("Landedex.Entities.NuGetFeed", b =>
                {
                    b.Property<int>("NuGetFeedId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ApiKey")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<string>("FeedId")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(200);

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE");

                    b.Property<int?>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("PublishingEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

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
                        .HasColumnType("INTEGER");

                    b.Property<int>("NuGetPackageId")
                        .HasColumnType("INTEGER");

                    b.HasKey("NuGetFeedId", "NuGetPackageId");

                    b.HasIndex("NuGetPackageId");

                    b.ToTable("NuGetFeedPackages");
                });

            modelBuilder.Entity("Landedex.Entities.NuGetPackage", b =>
                {
                    b.Property<int>("NuGetPackageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ArtifactId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ArtifactStorageId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Authors")
                        .HasColumnType("TEXT");

                    b.Property<string>("Copyright")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<string>("Dependencies")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<int>("DownloadCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("IconUrl")
                        .HasColumnType("TEXT");

                    b.Property<string>("Id")
                        .IsRequired()
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(200);

                    b.Property<bool>("IsAbsoluteLatestVersion")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsLatestVersion")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsPrerelease")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Language")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("LastUpdated")
                        .HasColumnType("TEXT");

                    b.Property<string>("LicenseUrl")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Listed")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MinClientVersion")
                        .HasColumnType("TEXT");

                    b.Property<string>("Owners")
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageHash")
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageHashAlgorithm")
                        .HasColumnType("TEXT");

                    b.Property<long>("PackageSize")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProjectUrl")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Published")
                        .HasColumnType("TEXT");

                    b.Property<string>("ReleaseNotes")
                        .HasColumnType("TEXT");

                    b.Property<string>("ReportAbuseUrl")
                        .HasColumnType("TEXT");

                    b.Property<bool>("RequireLicenseAcceptance")
                        .HasColumnType("INTEGER");

                    b.Property<string>("StoragePath")
                        .HasColumnType("TEXT");

                    b.Property<string>("Summary")
                        .HasColumnType("TEXT");

                    b.Property<string>("SupportedFrameworks")
                        .HasColumnType("TEXT");

                    b.Property<string>("Tags")
                        .HasColumnType("TEXT COLLATE NOCASE");

                    b.Property<string>("Title")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.Property<string>("Version")
                        .IsRequired()
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(200);

                    b.Property<int>("VersionDownloadCount")
                        .HasColumnType("INTEGER");

                    b.Property<long>("VersionNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("VersionSpecial")
                        .HasColumnType("TEXT");

                    b.HasKey("NuGetPackageId");

                    b.HasIndex("ArtifactId");

                    b.HasIndex("ArtifactStorageId");

                    b.HasIndex("Id", "Version", "VersionNumber", "IsPrerelease", "IsAbsoluteLatestVersion", "IsLatestVersion");

                    b.ToTable("NuGetPackages");
                });

            modelBuilder.Entity("Landedex.Entities.Plan", b =>
                {
                    b.Property<string>("PlanId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<string>("AccountQuotas")
                        .HasColumnType("TEXT");

                    b.Property<int>("ArtifactStorageSize")
                        .HasColumnType("INTEGER");

                    b.Property<int>("BuildCacheSize")
                        .HasColumnType("INTEGER");

                    b.Property<string>("BuildCloudName")
                        .HasColumnType("TEXT");

                    b.Property<string>("BuildQuotas")
                        .HasColumnType("TEXT");

                    b.Property<int>("BuildTimeoutMinutes")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ConcurrentJobs")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("DefaultBuildWorkerImageId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("GitHubPlanId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Interval")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsEnterprise")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE");

                    b.Property<int>("OrgsNumber")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Price")
                        .HasColumnType("TEXT");

                    b.Property<int>("PrivateCloudConcurrentJobs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PrivateProjectsLimit")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("PrivateRepositoriesAllowed")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PrivateRepositoriesLimit")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ScheduledBuildsAllowed")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TrialBuildsNumber")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UsersNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkerConfig")
                        .HasColumnType("TEXT");

                    b.HasKey("PlanId");

                    b.HasIndex("DefaultBuildWorkerImageId");

                    b.ToTable("Plans");
                });

            modelBuilder.Entity("Landedex.Entities.PlanUpgrade", b =>
                {
                    b.Property<string>("PlanId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<string>("UpgradePlanId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.HasKey("PlanId", "UpgradePlanId");

                    b.HasIndex("UpgradePlanId");

                    b.ToTable("PlanUpgrades");
                });

            modelBuilder.Entity("Landedex.Entities.Project", b =>
                {
                    b.Property<int>("ProjectId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AlwaysBuildClosedPullRequests")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BuildPriority")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BuildTimeout")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CommitStatusContextName")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<int?>("CurrentBuildId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CustomYmlName")
                        .HasColumnType("TEXT");

                    b.Property<bool>("DisablePullRequestWebhooks")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DisablePushWebhooks")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("EnableDeploymentInPullRequests")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("EnableSecureVariablesInPullRequests")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("EnableSecureVariablesInPullRequestsFromSameRepo")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IgnoreLandedexYml")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDisabled")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsGitHubApp")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsPrivateRepository")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    b.Property<int>("NextBuildNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RepositoryAuthentication")
                        .HasColumnType("TEXT");

                    b.Property<string>("RepositoryBranch")
                        .HasColumnType("TEXT");

                    b.Property<string>("RepositoryName")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(300);

                    b.Property<string>("RepositoryPassword")
                        .HasColumnType("TEXT");

                    b.Property<string>("RepositoryScm")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(30);

                    b.Property<string>("RepositoryType")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(30);

                    b.Property<string>("RepositoryUsername")
                        .HasColumnType("TEXT");

                    b.Property<bool>("RollingBuilds")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("RollingBuildsDoNotCancelRunningBuilds")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("RollingBuildsOnlyForPullRequests")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("SaveBuildCacheInPullRequests")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ScheduleCorrelationId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ScheduleCrontabExpression")
                        .HasColumnType("TEXT");

                    b.Property<bool>("SkipBranchesWithoutLandedexYml")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Slug")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    b.Property<string>("StatusBadgeId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.Property<string>("VersionFormat")
                        .HasColumnType("TEXT");

                    b.Property<string>("WebhookId")
                        .HasColumnType("TEXT")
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
                        .HasColumnType("INTEGER");

                    b.Property<int>("RoleId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RightName")
                        .HasColumnType("TEXT")
                        .HasMaxLength(30);

                    b.Property<bool>("Allowed")
                        .HasColumnType("INTEGER");

                    b.HasKey("ProjectId", "RoleId", "RightName");

                    b.HasIndex("RoleId");

                    b.ToTable("ProjectAccessRights");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectDeployKey", b =>
                {
                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PrivateKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("PublicKey")
                        .HasColumnType("TEXT");

                    b.HasKey("ProjectId");

                    b.ToTable("ProjectDeployKeys");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectRetentionPolicy", b =>
                {
                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<int>("DeleteBuildsOlderThanDays")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DisableRetentionPolicy")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ExceptBranchBuilds")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExceptBuildsWithMessage")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ExceptBuildsWithNugetPackages")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ExceptDeployedBuilds")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ExceptTagBuilds")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("ProjectId");

                    b.ToTable("ProjectRetentionPolicies");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectTag", b =>
                {
                    b.Property<int>("ProjectTagId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(30);

                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.HasKey("ProjectTagId");

                    b.HasIndex("Name");

                    b.HasIndex("ProjectId");

                    b.ToTable("ProjectTags");
                });

            modelBuilder.Entity("Landedex.Entities.QueueMessage", b =>
                {
                    b.Property<string>("MessageId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(36);

                    b.Property<string>("Body")
                        .HasColumnType("TEXT");

                    b.Property<string>("Properties")
                        .HasColumnType("TEXT");

                    b.Property<string>("QueueName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<DateTimeOffset>("ScheduledEnqueue")
                        .HasColumnType("TEXT");

                    b.HasKey("MessageId");

                    b.ToTable("QueueMessages");
                });

            modelBuilder.Entity("Landedex.Entities.Role", b =>
                {
                    b.Property<int>("RoleId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsSystem")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    b.Property<string>("PermissionsJson")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("RoleId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("Roles");
                });

            modelBuilder.Entity("Landedex.Entities.Schedule", b =>
                {
                    b.Property<int>("ScheduleId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CorrelationId")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<string>("CrontabExpression")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("LastRun")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset?>("NextRun")
                        .HasColumnType("TEXT");

                    b.Property<string>("ScheduleJobParametersJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("ScheduleJobType")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("ScheduleId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("Schedules");
                });

            modelBuilder.Entity("Landedex.Entities.ServerActivation", b =>
                {
                    b.Property<int>("ServerActivationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("ClientIP")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperatingSystem")
                        .HasColumnType("TEXT");

                    b.HasKey("ServerActivationId");

                    b.ToTable("ServerActivations");
                });

            modelBuilder.Entity("Landedex.Entities.SpamEmail", b =>
                {
                    b.Property<string>("Domain")
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.HasKey("Domain");

                    b.ToTable("SpamEmails");
                });

            modelBuilder.Entity("Landedex.Entities.SystemSetting", b =>
                {
                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(128);

                    b.Property<string>("Type")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(128);

                    b.Property<string>("Value")
                        .HasColumnType("TEXT");

                    b.HasKey("Name", "Type");

                    b.ToTable("SystemSettings");
                });

            modelBuilder.Entity("Landedex.Entities.User", b =>
                {
                    b.Property<int>("UserId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("ApiToken")
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<DateTimeOffset?>("ApiTokenGenerated")
                        .HasColumnType("TEXT");

                    b.Property<string>("BitBucketUsername")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(256);

                    b.Property<string>("EmailVerificationToken")
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<DateTime?>("EmailVerificationTokenIssued")
                        .HasColumnType("TEXT");

                    b.Property<string>("FailedBuildNotification")
                        .HasColumnType("TEXT");

                    b.Property<string>("FailedDeploymentNotification")
                        .HasColumnType("TEXT");

                    b.Property<string>("FullName")
                        .IsRequired()
                        .HasColumnType("TEXT COLLATE NOCASE");

                    b.Property<string>("GitHubEnterpriseUsername")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    b.Property<string>("GitHubUsername")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    b.Property<string>("GitLabUserId")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    b.Property<string>("LastIPAddress")
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<bool>("NotifyWhenBuildStatusChangedOnly")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("NotifyWhenDeploymentStatusChangedOnly")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PageSize")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Password")
                        .HasColumnType("TEXT");

                    b.Property<string>("ResetPasswordToken")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ResetPasswordTokenIssued")
                        .HasColumnType("TEXT");

                    b.Property<string>("Salt")
                        .HasColumnType("TEXT");

                    b.Property<string>("StashUsername")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    b.Property<string>("SuccessfulBuildNotification")
                        .HasColumnType("TEXT");

                    b.Property<string>("SuccessfulDeploymentNotification")
                        .HasColumnType("TEXT");

                    b.Property<bool>("TwoFactorAuthEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TwoFactorAuthKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("TwoFactorAuthRecoveryCodes")
                        .HasColumnType("TEXT");

                    b.Property<bool>("UnverifiedEmail")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.Property<string>("VerificationEmailIPAddress")
                        .HasColumnType("TEXT");

                    b.Property<string>("VsoUsername")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(200);

                    b.HasKey("UserId");

                    b.HasIndex("ApiToken")
                        .IsUnique()
                        .HasFilter("ApiToken IS NOT NULL");

                    b.HasIndex("BitBucketUsername")
                        .IsUnique()
                        .HasFilter("BitBucketUsername IS NOT NULL");

                    b.HasIndex("Email")
                        .IsUnique();

                    b.HasIndex("EmailVerificationToken")
                        .IsUnique()
                        .HasFilter("EmailVerificationToken IS NOT NULL");

                    b.HasIndex("GitHubEnterpriseUsername")
                        .IsUnique()
                        .HasFilter("GitHubEnterpriseUsername IS NOT NULL");

                    b.HasIndex("GitHubUsername")
                        .IsUnique()
                        .HasFilter("GitHubUsername IS NOT NULL");

                    b.HasIndex("GitLabUserId")
                        .IsUnique()
                        .HasFilter("GitLabUserId IS NOT NULL");

                    b.HasIndex("StashUsername")
                        .IsUnique()
                        .HasFilter("StashUsername IS NOT NULL");

                    b.HasIndex("VsoUsername")
                        .IsUnique()
                        .HasFilter("VsoUsername IS NOT NULL");

                    b.ToTable("Users");
                });

            modelBuilder.Entity("Landedex.Entities.UserInvitation", b =>
                {
                    b.Property<string>("UserInvitationId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(30);

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .HasColumnType("TEXT COLLATE NOCASE");

                    b.Property<int>("RoleId")
                        .HasColumnType("INTEGER");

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
