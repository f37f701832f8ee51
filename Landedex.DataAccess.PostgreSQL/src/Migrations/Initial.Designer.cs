using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Landedex.DataAccess.PostgreSQL;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace Landedex.DataAccess.PostgreSQL.Migrations
{
    [DbContext(typeof(PostgreSQLLandedexDatabaseContext))]
    [Migration("20190428034027_Initial")]
    public partial class Initial : Migration
    {
        /// <summary>
        /// Records the model as it stood once this migration was applied. EF Core diffs the next
        /// migration against this model, so an edit here changes what later migrations are
        /// generated to do, not the live database.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // These three annotations apply to the whole model. SerialColumn makes integer keys
            // marked ValueGeneratedOnAdd become PostgreSQL serial columns fed by a sequence. The
            // limit of 63 matches PostgreSQL's identifier length, so longer generated index and
            // key names get shortened to fit.
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "2.2.1-servicing-10028")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Each entity block lists properties alphabetically, with key columns first. The order
            // says nothing about column meaning. Relationships for every entity are declared in a
            // second pass further down, once all types exist.
            modelBuilder.Entity("Landedex.Entities.Account", b =>
                {
                    // Serial key: the database assigns it on insert, so new rows leave it unset.
                    b.Property<int>("AccountId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AccountQuotas");

                    b.Property<bool>("AllowArtifactStorageOverride");

                    b.Property<bool>("AllowBuildCacheOverride");

                    b.Property<bool>("AllowBuildCloudOverride");

                    b.Property<bool>("AllowCustomBuildEnvironment");

                    b.Property<int>("ArtifactStorageSize");

                    b.Property<string>("BillingAddress");

                    b.Property<string>("BillingCity");

                    b.Property<string>("BillingCountry");

                    // CITEXT is PostgreSQL's case-insensitive text type. It needs the citext
                    // extension in the database, and comparisons and unique indexes on these
                    // columns ignore letter case.
                    b.Property<string>("BillingEmail")
                        .HasColumnType("CITEXT");

                    b.Property<string>("BillingState");

                    b.Property<string>("BillingZip");

                    b.Property<string>("BitBucketAuthorizationJson");

                    b.Property<bool>("Blocked");

                    b.Property<int>("BuildCacheSize");

                    b.Property<string>("BuildCloudName");

                    b.Property<string>("BuildQuotas");

                    b.Property<int>("BuildTimeoutMinutes");

                    b.Property<DateTimeOffset?>("CancellationDate");

                    b.Property<string>("CompanyName")
                        .HasColumnType("CITEXT");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("CustomerId")
                        .HasMaxLength(50);

                    // Optional link to BuildWorkerImage, wired up in the relationship section.
                    // Null means the account names no default image.
                    b.Property<int?>("DefaultBuildWorkerImageId");

                    b.Property<int?>("DeploymentTimeoutMinutes");

                    b.Property<string>("DisabledLoginMethods");

                    b.Property<string>("EncryptionKey");

                    b.Property<string>("EnterpriseLicenseId")
                        .HasMaxLength(50);

                    b.Property<string>("FeatureFlags");

                    b.Property<string>("GitHubAuthorizationJson");

                    b.Property<string>("GitHubEnterpriseAuthorizationJson");

                    b.Property<string>("GitLabAuthorizationJson");

                    b.Property<string>("GitLabEnterpriseAuthorizationJson");

                    b.Property<bool>("IsAdmin");

                    b.Property<string>("KilnAuthorizationJson");

                    b.Property<bool>("ManualPayments");

                    // Required and case-insensitive. Together with the unique index on Name,
                    // "Acme" and "ACME" cannot both exist as account names.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

                    b.Property<string>("Notes");

                    b.Property<DateTimeOffset?>("PlanEnd");

                    // Holds a Plan key, so its length matches Plan.PlanId at 128.
                    b.Property<string>("PlanId")
                        .HasMaxLength(128);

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

                    b.Property<string>("WebhookId")
                        .HasMaxLength(50);

                    b.Property<string>("WorkerConfig");

                    b.HasKey("AccountId");

                    // Rows with a null CustomerId are left out of this unique index, so any number
                    // of accounts may have no customer id. Each non-null value may appear only
                    // once.
                    b.HasIndex("CustomerId")
                        .IsUnique()
                        .HasFilter("\"CustomerId\" IS NOT NULL");

                    b.HasIndex("DefaultBuildWorkerImageId");

                    // Same rule as CustomerId: nulls are exempt, and each non-null license id
                    // belongs to one account at most.
                    b.HasIndex("EnterpriseLicenseId")
                        .IsUnique()
                        .HasFilter("\"EnterpriseLicenseId\" IS NOT NULL");

                    // Unique across all accounts. Because the column is CITEXT, uniqueness ignores
                    // case.
                    b.HasIndex("Name")
                        .IsUnique();

                    b.HasIndex("PlanId");

                    // Non-null webhook ids are unique per account row. Project.WebhookId has only
                    // a plain index, so duplicates are allowed there.
                    b.HasIndex("WebhookId")
                        .IsUnique()
                        .HasFilter("\"WebhookId\" IS NOT NULL");

                    b.ToTable("Accounts");
                });

            // Keyed by JobId alone, so one job can be queued at most once. The same column is also
            // a foreign key to BuildJob.
            modelBuilder.Entity("Landedex.Entities.AccountQueuedJob", b =>
                {
                    // 128 characters, the shared length for every JobId column, so the foreign
                    // keys line up with Job.JobId and BuildJob.JobId.
                    b.Property<string>("JobId")
                        .HasMaxLength(128);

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

                    // The primary key doubles as the foreign key to BuildJob, so no separate index
                    // on JobId is declared.
                    b.HasKey("JobId");

                    b.HasIndex("AccountId");

                    b.HasIndex("BuildId");

                    b.HasIndex("ProjectId");

                    b.ToTable("AccountQueuedJobs");
                });

            // One row per account at most. AccountId is both the key and the foreign key of a
            // one-to-one link to Account.
            modelBuilder.Entity("Landedex.Entities.AccountRetentionPolicy", b =>
                {
                    b.Property<int>("AccountId");

                    b.Property<DateTimeOffset>("Created");

                    // Not nullable, unlike DeleteNuGetPackagesOlderThanDays, so every stored
                    // policy carries a build age in days.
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

            // Join between accounts and users with per-membership settings. The composite key
            // allows one membership per user per account.
            modelBuilder.Entity("Landedex.Entities.AccountUser", b =>
                {
                    b.Property<int>("AccountId");

                    b.Property<int>("UserId");

                    // Non-null API tokens are unique across all memberships, and null tokens are
                    // exempt. User.ApiToken is covered by its own separate index, so the two
                    // columns are not checked against each other.
                    b.Property<string>("ApiToken")
                        .HasMaxLength(200);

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

                    // Key order matters for indexing: AccountId leads, so lookups by UserId alone
                    // rely on the extra index on UserId declared below.
                    b.HasKey("AccountId", "UserId");

                    b.HasIndex("ApiToken")
                        .IsUnique()
                        .HasFilter("\"ApiToken\" IS NOT NULL");

                    b.HasIndex("GitHubTeamId");

                    b.HasIndex("RoleId");

                    // Needed because UserId is the second key column and the primary key index
                    // cannot serve searches on it alone.
                    b.HasIndex("UserId");

                    b.ToTable("AccountUsers");
                });

            // The unique index on (BuildJobId, FileName) allows each file name once per build job.
            // FileName is CITEXT, so "out.zip" and "OUT.ZIP" collide.
            modelBuilder.Entity("Landedex.Entities.Artifact", b =>
                {
                    b.Property<int>("ArtifactId")
                        .ValueGeneratedOnAdd();

                    // Optional in the schema: there is no IsRequired, so an artifact row may exist
                    // with no build job.
                    b.Property<string>("BuildJobId")
                        .HasMaxLength(128);

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("FileName")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(255);

                    b.Property<bool>("IsDeleted");

                    // Kept apart from IsDeleted, with each flag indexed separately, so rows can be
                    // found by either state.
                    b.Property<bool>("IsProcessedDeleted");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT");

                    // Nullable and 64-bit, so sizes above 2 GiB fit, and an unknown size stays
                    // null rather than 0.
                    b.Property<long?>("Size");

                    b.Property<string>("Type");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("ArtifactId");

                    b.HasIndex("Created");

                    b.HasIndex("IsDeleted");

                    b.HasIndex("IsProcessedDeleted");

                    // Nulls in BuildJobId are not filtered here. PostgreSQL treats nulls as
                    // distinct in unique indexes, so rows with no job do not clash with each
                    // other.
                    b.HasIndex("BuildJobId", "FileName")
                        .IsUnique();

                    b.ToTable("Artifacts");
                });

            modelBuilder.Entity("Landedex.Entities.ArtifactStorage", b =>
                {
                    b.Property<int>("ArtifactStorageId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AccountId");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<string>("StorageType")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("ArtifactStorageId");

                    // Storage names are unique within one account and ignore case. Two accounts
                    // may each have a storage with the same name.
                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("ArtifactStorages");
                });

            // Settings live in their own table, one row per storage, sharing the storage's key and
            // removed with it through the cascade declared below.
            modelBuilder.Entity("Landedex.Entities.ArtifactStorageSettings", b =>
                {
                    b.Property<int>("ArtifactStorageId");

                    b.Property<string>("SettingsJson");

                    b.HasKey("ArtifactStorageId");

                    b.ToTable("ArtifactStorageSettings");
                });

            modelBuilder.Entity("Landedex.Entities.BlacklistedIP", b =>
                {
                    b.Property<string>("Address")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(16);

                    b.HasKey("Address");

                    b.ToTable("BlacklistedIPs");
                });

            // Branch, pull request and tag are stored twice: as plain text on the build and as
            // optional links to the BuildBranch, BuildPullRequest and BuildTag rows.
            modelBuilder.Entity("Landedex.Entities.Build", b =>
                {
                    b.Property<int>("BuildId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AuthorEmail");

                    b.Property<string>("AuthorName");

                    b.Property<string>("AuthorUsername");

                    b.Property<string>("Branch")
                        .HasMaxLength(200);

                    b.Property<int?>("BuildBranchId");

                    // Not unique in the schema. Per-project uniqueness is enforced on Version
                    // instead, through the index below.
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

                    // Text of at most 20 characters, matching BuildPullRequest.Id.
                    b.Property<string>("PullRequestId")
                        .HasMaxLength(20);

                    b.Property<string>("PullRequestName");

                    b.Property<DateTimeOffset?>("Started");

                    // Status is limited to 20 characters, the same as Job.Status and
                    // Deployment.Status.
                    b.Property<string>("Status")
                        .HasMaxLength(20);

                    b.Property<string>("Tag")
                        .HasMaxLength(200);

                    b.Property<DateTimeOffset?>("Updated");

                    b.Property<string>("Version")
                        .HasMaxLength(200);

                    b.HasKey("BuildId");

                    b.HasIndex("BuildBranchId");

                    b.HasIndex("BuildPullRequestId");

                    b.HasIndex("BuildTagId");

                    b.HasIndex("IsDeleted");

                    // A version string can be used once per project, and different projects may
                    // repeat it. Rows with a null Version are not compared with each other in
                    // PostgreSQL.
                    b.HasIndex("ProjectId", "Version")
                        .IsUnique();

                    b.ToTable("Builds");
                });

            // Holds one row per branch name per project, with first and last build times. The Name
            // index is not unique, so the schema allows duplicate names.
            modelBuilder.Entity("Landedex.Entities.BuildBranch", b =>
                {
                    b.Property<int>("BuildBranchId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTimeOffset>("FirstBuilt");

                    b.Property<DateTimeOffset>("LastBuilt");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

                    b.Property<int>("ProjectId");

                    b.HasKey("BuildBranchId");

                    // Plain index, not unique and not combined with ProjectId, so it serves
                    // searches by name across all projects.
                    b.HasIndex("Name");

                    b.HasIndex("ProjectId");

                    b.ToTable("BuildBranches");
                });

            // Cache names are unique within an account and ignore case, the same as artifact
            // storages and build clouds.
            modelBuilder.Entity("Landedex.Entities.BuildCache", b =>
                {
                    b.Property<int>("BuildCacheId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AccountId");

                    b.Property<string>("CacheType")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset>("Created");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("BuildCacheId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("BuildCaches");
                });

            modelBuilder.Entity("Landedex.Entities.BuildCacheSettings", b =>
                {
                    b.Property<int>("BuildCacheId");

                    b.Property<string>("SettingsJson");

                    b.HasKey("BuildCacheId");

                    b.ToTable("BuildCacheSettings");
                });

            // Fallback and storage settings refer to other clouds, caches and storages by name
            // text rather than by foreign key, so renaming one of those does not update these
            // columns.
            modelBuilder.Entity("Landedex.Entities.BuildCloud", b =>
                {
                    b.Property<int>("BuildCloudId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AccountId");

                    b.Property<string>("ArtifactStorageName");

                    b.Property<string>("BuildCacheName");

                    b.Property<int?>("BusyWorkers");

                    b.Property<string>("CloudType")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset>("Created");

                    b.Property<bool>("Disabled");

                    // Not nullable, so a new cloud starts from the column default of 0. The
                    // attempt and backoff limits beside it are nullable, and null there means no
                    // value is stored.
                    b.Property<int>("FailedStartsCount");

                    b.Property<int?>("FailureAttempts");

                    b.Property<int?>("FailureBackoffTimeSeconds");

                    b.Property<string>("GroupDistributionStrategy")
                        .HasMaxLength(50);

                    // Limited to 100 characters and not indexed, so lookups by this token scan the
                    // table.
                    b.Property<string>("HostAuthorizationToken")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted");

                    b.Property<int?>("JobStartAttempts");

                    b.Property<string>("JobStartFailureFallbackCloudName");

                    b.Property<int?>("JobStartTimeoutSeconds");

                    b.Property<DateTimeOffset?>("LastFailed");

                    b.Property<DateTimeOffset?>("LastSeenOnline");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset?>("PlannedShutdownTime");

                    b.Property<string>("ProvisionFallbackCloudName");

                    b.Property<DateTimeOffset?>("Updated");

                    // Required integer. Capacity and the nullable BusyWorkers are stored side by
                    // side, and the schema enforces no relation between them.
                    b.Property<int>("WorkersCapacity");

                    b.HasKey("BuildCloudId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("BuildClouds");
                });

            // Group names are indexed alone, with no unique constraint, so the same group name may
            // appear under several clouds or twice under one.
            modelBuilder.Entity("Landedex.Entities.BuildCloudGroup", b =>
                {
                    b.Property<int>("BuildCloudGroupId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("BuildCloudId");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(30);

                    b.HasKey("BuildCloudGroupId");

                    b.HasIndex("BuildCloudId");

                    b.HasIndex("Name");

                    b.ToTable("BuildCloudGroups");
                });

            // One row per worker per cloud per job. The three-part key lets one job appear on
            // several workers or clouds, but only once per pair.
            modelBuilder.Entity("Landedex.Entities.BuildCloudJob", b =>
                {
                    // 40 characters at most. The field is part of the primary key, so it can never
                    // be null.
                    b.Property<string>("WorkerId")
                        .HasMaxLength(40);

                    b.Property<int>("BuildCloudId");

                    b.Property<string>("JobId")
                        .HasMaxLength(128);

                    b.Property<int>("AccountId");

                    b.Property<int?>("ArtifactStorageId");

                    b.Property<int?>("BuildCacheId");

                    b.Property<int>("BuildId");

                    b.Property<int?>("BuildWorkerImageId");

                    b.Property<string>("CloudOrGroupName")
                        .HasColumnType("CITEXT");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<int>("FailedStartsCount");

                    b.Property<string>("GroupName")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(128);

                    b.Property<int>("ProjectId");

                    b.Property<DateTimeOffset?>("Updated");

                    // WorkerId leads the key, so searches by BuildCloudId or JobId alone use the
                    // separate indexes declared below.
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

            // One configuration per project, keyed by ProjectId and removed with the project.
            modelBuilder.Entity("Landedex.Entities.BuildConfiguration", b =>
                {
                    b.Property<int>("ProjectId");

                    b.Property<string>("ConfigurationJson");

                    b.HasKey("ProjectId");

                    b.ToTable("BuildConfigurations");
                });

            // Extends a Job row: JobId is the key here and also a foreign key to Job with cascade,
            // so deleting the Job deletes this row.
            modelBuilder.Entity("Landedex.Entities.BuildJob", b =>
                {
                    b.Property<string>("JobId")
                        .HasMaxLength(128);

                    b.Property<bool>("AllowFailure");

                    b.Property<int?>("ArtifactStorageId");

                    b.Property<string>("ArtifactsStoragePath");

                    // The counts below are nullable, so "not reported" (null) stays distinct from
                    // zero.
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

            // Messages link to a build job by its string JobId under the column name BuildJobId.
            // The link is optional and has no cascade declared.
            modelBuilder.Entity("Landedex.Entities.BuildJobCompilationMessage", b =>
                {
                    b.Property<int>("BuildJobCompilationMessageId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("BuildJobId")
                        .HasMaxLength(128);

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

            // One performance row per build job, sharing its key. int averages and maxima cap
            // per-second rates at 2,147,483,647. Totals are long because byte counts over a whole
            // job can pass that.
            modelBuilder.Entity("Landedex.Entities.BuildJobPerformanceCounter", b =>
                {
                    b.Property<string>("JobId")
                        .HasMaxLength(128);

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
                    b.Property<int>("BuildJobTestId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("BuildJobId")
                        .HasMaxLength(128);

                    b.Property<DateTimeOffset>("Created");

                    // Nullable long, so long durations do not overflow and a missing duration
                    // stays null.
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
                    b.Property<int>("BuildMessageId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("BuildId");

                    b.Property<string>("Category");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("Details");

                    b.Property<string>("Message");

                    b.HasKey("BuildMessageId");

                    b.HasIndex("BuildId");

                    b.ToTable("BuildMessages");
                });

            // The pull request number is kept as text in Id (20 characters at most, CITEXT). The
            // index on Id is not unique and does not include ProjectId.
            modelBuilder.Entity("Landedex.Entities.BuildPullRequest", b =>
                {
                    b.Property<int>("BuildPullRequestId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTimeOffset>("FirstBuilt");

                    b.Property<string>("Id")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(20);

                    b.Property<DateTimeOffset>("LastBuilt");

                    b.Property<int>("ProjectId");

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
                        .ValueGeneratedOnAdd();

                    b.Property<DateTimeOffset>("FirstBuilt");

                    b.Property<DateTimeOffset>("LastBuilt");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

                    b.Property<int>("ProjectId");

                    b.HasKey("BuildTagId");

                    b.HasIndex("Name");

                    b.HasIndex("ProjectId");

                    b.ToTable("BuildTags");
                });

            // AccountId is nullable. Rows with null belong to no account, and rows with a value
            // are tied to that account.
            modelBuilder.Entity("Landedex.Entities.BuildWorkerImage", b =>
                {
                    b.Property<int>("BuildWorkerImageId")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("AccountId");

                    b.Property<string>("BuildCloudName");

                    b.Property<DateTimeOffset?>("Created");

                    // Required integer, so every image has an order value.
                    b.Property<int>("DisplayOrder");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(50);

                    b.Property<string>("OsType");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("BuildWorkerImageId");

                    b.HasIndex("AccountId");

                    b.ToTable("BuildWorkerImages");
                });

            modelBuilder.Entity("Landedex.Entities.Deployment", b =>
                {
                    b.Property<int>("DeploymentId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTimeOffset>("Created");

                    b.Property<int>("DeploymentEnvironmentId");

                    b.Property<DateTimeOffset?>("Finished");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("JobId")
                        .HasMaxLength(128);

                    // Nullable project link with no cascade: a deployment need not name a project.
                    b.Property<int?>("ProjectId");

                    b.Property<DateTimeOffset?>("Started");

                    b.Property<string>("Status")
                        .HasMaxLength(20);

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("DeploymentId");

                    b.HasIndex("DeploymentEnvironmentId");

                    b.HasIndex("IsDeleted");

                    b.HasIndex("JobId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Deployments");
                });

            // Environment names are unique per account and ignore case. The access key is indexed
            // but not unique.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironment", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AccountId");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("EnvironmentAccessKey")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    // Stored as an integer; the values are interpreted outside the schema.
                    b.Property<int>("ProjectsMode");

                    b.Property<string>("Provider");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("DeploymentEnvironmentId");

                    b.HasIndex("EnvironmentAccessKey");

                    b.HasIndex("IsDeleted");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("DeploymentEnvironments");
                });

            // One row per right per role per environment. RightName is part of the key, so a role
            // holds each named right once, with Allowed giving its value.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentAccessRight", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId");

                    b.Property<int>("RoleId");

                    b.Property<string>("RightName")
                        .HasMaxLength(30);

                    b.Property<bool>("Allowed");

                    // DeploymentEnvironmentId leads the key, so RoleId gets its own index below.
                    b.HasKey("DeploymentEnvironmentId", "RoleId", "RightName");

                    b.HasIndex("RoleId");

                    b.ToTable("DeploymentEnvironmentAccessRights");
                });

            // Pure join table. The composite key blocks linking the same project to the same
            // environment twice.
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
                    b.Property<int>("DeploymentEnvironmentTagId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("DeploymentEnvironmentId");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(30);

                    b.HasKey("DeploymentEnvironmentTagId");

                    b.HasIndex("DeploymentEnvironmentId");

                    b.HasIndex("Name");

                    b.ToTable("DeploymentEnvironmentTags");
                });

            // Keyed by JobId: a job belongs to at most one deployment through this table. Deleting
            // either the Job or the Deployment removes the row.
            modelBuilder.Entity("Landedex.Entities.DeploymentJob", b =>
                {
                    b.Property<string>("JobId")
                        .HasMaxLength(128);

                    b.Property<int>("DeploymentId");

                    b.HasKey("JobId");

                    b.HasIndex("DeploymentId");

                    b.ToTable("DeploymentJobs");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentMessage", b =>
                {
                    b.Property<int>("DeploymentMessageId")
                        .ValueGeneratedOnAdd();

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

            // Two-part key of partition and row. RowKey is limited to 30 characters and Category
            // to 15. Rows with the same pair cannot be stored twice.
            modelBuilder.Entity("Landedex.Entities.EventLog", b =>
                {
                    b.Property<string>("PartitionKey")
                        .HasMaxLength(50);

                    b.Property<string>("RowKey")
                        .HasMaxLength(30);

                    b.Property<string>("Category")
                        .HasMaxLength(15);

                    b.Property<string>("Details");

                    b.Property<string>("Message");

                    b.HasKey("PartitionKey", "RowKey");

                    b.ToTable("EventLog");
                });

            // The domain is the key, so each domain is listed once. The two flags describe it.
            modelBuilder.Entity("Landedex.Entities.FreeEmail", b =>
                {
                    b.Property<string>("Domain")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);

                    b.Property<bool>("Disposable");

                    // A boolean, despite the name.
                    b.Property<bool>("Sha1");

                    b.HasKey("Domain");

                    b.ToTable("FreeEmails");
                });

            modelBuilder.Entity("Landedex.Entities.GitHubAppInstallation", b =>
                {
                    b.Property<int>("GitHubAppInstallationId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AccountId");

                    b.Property<string>("AvatarUrl");

                    b.Property<DateTimeOffset>("Created");

                    // Indexed but not unique, so several rows may share one installation id.
                    b.Property<int>("InstallationId");

                    b.Property<int>("TargetId");

                    b.Property<string>("TargetName")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<string>("TargetType");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("GitHubAppInstallationId");

                    b.HasIndex("AccountId");

                    b.HasIndex("InstallationId");

                    b.HasIndex("TargetName");

                    b.ToTable("GitHubAppInstallations");
                });

            // At most one purchase per account: AccountId is both key and foreign key of a
            // one-to-one link.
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

            // TeamId is indexed but not unique, so the same team id can be attached to several
            // accounts or roles.
            modelBuilder.Entity("Landedex.Entities.GitHubTeam", b =>
                {
                    b.Property<int>("GitHubTeamId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AccountId");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<int>("RoleId");

                    b.Property<int>("TeamId");

                    b.Property<string>("TeamName")
                        .HasColumnType("CITEXT");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("GitHubTeamId");

                    b.HasIndex("AccountId");

                    b.HasIndex("RoleId");

                    b.HasIndex("TeamId");

                    b.ToTable("GitHubTeams");
                });

            // The generic job row that build jobs and deployment jobs extend by sharing JobId. No
            // integer sequence applies to this string key.
            modelBuilder.Entity("Landedex.Entities.Job", b =>
                {
                    b.Property<string>("JobId")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(128);

                    b.Property<bool>("AllowCancellation");

                    b.Property<string>("ConfigFileName");

                    b.Property<string>("ConsoleFileName");

                    b.Property<DateTimeOffset>("Created");

                    // CITEXT, so names stored here compare without regard to case, like GroupName.
                    b.Property<string>("DependsOnGroupNames")
                        .HasColumnType("CITEXT");

                    b.Property<bool>("DetailsInCloudStorage");

                    b.Property<DateTimeOffset?>("Finished");

                    b.Property<string>("GroupName")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(128);

                    b.Property<string>("LogFileName");

                    b.Property<int?>("MessagesError");

                    b.Property<int?>("MessagesTotal");

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT");

                    b.Property<DateTimeOffset?>("Started");

                    b.Property<string>("Status")
                        .HasMaxLength(20);

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("JobId");

                    b.ToTable("Jobs");
                });

            modelBuilder.Entity("Landedex.Entities.JobMessage", b =>
                {
                    b.Property<int>("JobMessageId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Category");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("Details");

                    b.Property<string>("JobId")
                        .HasMaxLength(128);

                    b.Property<string>("Message");

                    b.HasKey("JobMessageId");

                    b.HasIndex("JobId");

                    b.ToTable("JobMessages");
                });

            modelBuilder.Entity("Landedex.Entities.Newsletter", b =>
                {
                    b.Property<int>("NewsletterId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Body");

                    // A DateTime with no offset, unlike the DateTimeOffset columns used almost
                    // everywhere else.
                    b.Property<DateTime>("CreatedDate");

                    b.Property<string>("Subject");

                    b.HasKey("NewsletterId");

                    b.ToTable("Newsletters");
                });

            // FeedId is unique across all feeds and ignores case. ProjectId is optional, so a feed
            // may belong to the account alone.
            modelBuilder.Entity("Landedex.Entities.NuGetFeed", b =>
                {
                    b.Property<int>("NuGetFeedId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AccountId");

                    b.Property<string>("ApiKey");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("FeedId")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT");

                    b.Property<int?>("ProjectId");

                    b.Property<bool>("PublishingEnabled");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("NuGetFeedId");

                    b.HasIndex("AccountId");

                    b.HasIndex("FeedId")
                        .IsUnique();

                    b.HasIndex("ProjectId");

                    b.ToTable("NuGetFeeds");
                });

            // Many-to-many link between feeds and packages. The composite key stops the same
            // package being added to one feed twice.
            modelBuilder.Entity("Landedex.Entities.NuGetFeedPackage", b =>
                {
                    b.Property<int>("NuGetFeedId");

                    b.Property<int>("NuGetPackageId");

                    // NuGetFeedId leads the key, so NuGetPackageId gets its own index for lookups
                    // from the package side.
                    b.HasKey("NuGetFeedId", "NuGetPackageId");

                    b.HasIndex("NuGetPackageId");

                    b.ToTable("NuGetFeedPackages");
                });

            modelBuilder.Entity("Landedex.Entities.NuGetPackage", b =>
                {
                    b.Property<int>("NuGetPackageId")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("ArtifactId");

                    b.Property<int?>("ArtifactStorageId");

                    b.Property<string>("Authors");

                    b.Property<string>("Copyright");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("Dependencies");

                    b.Property<string>("Description");

                    b.Property<int>("DownloadCount");

                    b.Property<string>("IconUrl");

                    // Package id and version are required and case-insensitive, so "Foo" and "foo"
                    // count as the same package.
                    b.Property<string>("Id")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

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

                    b.Property<string>("Tags")
                        .HasColumnType("CITEXT");

                    b.Property<string>("Title");

                    b.Property<DateTimeOffset?>("Updated");

                    b.Property<string>("Version")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

                    b.Property<int>("VersionDownloadCount");

                    // A long alongside the text Version, so versions can be ordered numerically,
                    // which text comparison does not do: "10.0" sorts before "9.0" as text.
                    b.Property<long>("VersionNumber");

                    b.Property<string>("VersionSpecial");

                    b.HasKey("NuGetPackageId");

                    b.HasIndex("ArtifactId");

                    b.HasIndex("ArtifactStorageId");

                    // Composite non-unique index led by Id, serving searches by id, then version
                    // and latest-version flags. It is not unique, so the schema does not stop two
                    // rows with the same Id and Version.
                    b.HasIndex("Id", "Version", "VersionNumber", "IsPrerelease", "IsAbsoluteLatestVersion", "IsLatestVersion");

                    b.ToTable("NuGetPackages");
                });

            // A string key chosen by the application. Accounts reference it through
            // Account.PlanId.
            modelBuilder.Entity("Landedex.Entities.Plan", b =>
                {
                    b.Property<string>("PlanId")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(128);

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

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT");

                    b.Property<int>("OrgsNumber");

                    // Decimal, so prices keep exact cents rather than binary fractions.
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

            // Lists which plans a plan may upgrade to, ordered by SortOrder. The pair key allows
            // each target once per source plan.
            modelBuilder.Entity("Landedex.Entities.PlanUpgrade", b =>
                {
                    b.Property<string>("PlanId")
                        .HasMaxLength(128);

                    b.Property<string>("UpgradePlanId")
                        .HasMaxLength(128);

                    b.Property<int>("SortOrder");

                    // PlanId leads, so the UpgradePlanId index below serves searches by target.
                    b.HasKey("PlanId", "UpgradePlanId");

                    b.HasIndex("UpgradePlanId");

                    b.ToTable("PlanUpgrades");
                });

            // Slugs are unique per account and ignore case. Name has only a plain index, so two
            // projects in one account may share a name.
            modelBuilder.Entity("Landedex.Entities.Project", b =>
                {
                    b.Property<int>("ProjectId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AccountId");

                    b.Property<bool>("AlwaysBuildClosedPullRequests");

                    b.Property<int?>("BuildPriority");

                    b.Property<int?>("BuildTimeout");

                    b.Property<string>("CommitStatusContextName");

                    b.Property<DateTimeOffset>("Created");

                    // Optional link back to a Build. Builds also point to their project, so the
                    // two tables reference each other, and this side has no cascade.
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

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    // Required counter kept on the project. BuildNumber on Build is not unique, so
                    // nothing in the schema stops two builds sharing a number.
                    b.Property<int>("NextBuildNumber");

                    b.Property<string>("RepositoryAuthentication");

                    b.Property<string>("RepositoryBranch");

                    b.Property<string>("RepositoryName")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(300);

                    b.Property<string>("RepositoryPassword");

                    b.Property<string>("RepositoryScm")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(30);

                    b.Property<string>("RepositoryType")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(30);

                    b.Property<string>("RepositoryUsername");

                    b.Property<bool>("RollingBuilds");

                    b.Property<bool>("RollingBuildsDoNotCancelRunningBuilds");

                    b.Property<bool>("RollingBuildsOnlyForPullRequests");

                    b.Property<bool>("SaveBuildCacheInPullRequests");

                    b.Property<string>("ScheduleCorrelationId");

                    b.Property<string>("ScheduleCrontabExpression");

                    b.Property<bool>("SkipBranchesWithoutLandedexYml");

                    b.Property<string>("Slug")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<string>("StatusBadgeId")
                        .HasMaxLength(50);

                    b.Property<DateTimeOffset?>("Updated");

                    b.Property<string>("VersionFormat");

                    b.Property<string>("WebhookId")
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

            // Same shape as DeploymentEnvironmentAccessRight, but per project: one row per right
            // per role per project.
            modelBuilder.Entity("Landedex.Entities.ProjectAccessRight", b =>
                {
                    b.Property<int>("ProjectId");

                    b.Property<int>("RoleId");

                    b.Property<string>("RightName")
                        .HasMaxLength(30);

                    b.Property<bool>("Allowed");

                    b.HasKey("ProjectId", "RoleId", "RightName");

                    b.HasIndex("RoleId");

                    b.ToTable("ProjectAccessRights");
                });

            // One key pair per project, sharing the project key and deleted with it.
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
                    b.Property<int>("ProjectTagId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(30);

                    b.Property<int>("ProjectId");

                    b.HasKey("ProjectTagId");

                    b.HasIndex("Name");

                    b.HasIndex("ProjectId");

                    b.ToTable("ProjectTags");
                });

            // 36 characters fits a GUID in its hyphenated text form, 32 hex digits plus 4 hyphens.
            modelBuilder.Entity("Landedex.Entities.QueueMessage", b =>
                {
                    b.Property<string>("MessageId")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(36);

                    b.Property<string>("Body");

                    b.Property<string>("Properties");

                    // Required: every message names its queue, at most 50 characters.
                    b.Property<string>("QueueName")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<DateTimeOffset>("ScheduledEnqueue");

                    b.HasKey("MessageId");

                    b.ToTable("QueueMessages");
                });

            // Role names are unique per account and ignore case. IsSystem has no constraint tying
            // it to the name.
            modelBuilder.Entity("Landedex.Entities.Role", b =>
                {
                    b.Property<int>("RoleId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AccountId");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<bool>("IsSystem");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<string>("PermissionsJson");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("RoleId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("Roles");
                });

            // Schedule names are required and unique per account, ignoring case.
            modelBuilder.Entity("Landedex.Entities.Schedule", b =>
                {
                    b.Property<int>("ScheduleId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AccountId");

                    b.Property<string>("CorrelationId");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("CrontabExpression");

                    b.Property<bool>("IsActive");

                    b.Property<DateTimeOffset?>("LastRun");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset?>("NextRun");

                    b.Property<string>("ScheduleJobParametersJson");

                    b.Property<string>("ScheduleJobType");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("ScheduleId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("Schedules");
                });

            modelBuilder.Entity("Landedex.Entities.ServerActivation", b =>
                {
                    b.Property<int>("ServerActivationId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ClientIP");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("OperatingSystem");

                    b.HasKey("ServerActivationId");

                    b.ToTable("ServerActivations");
                });

            modelBuilder.Entity("Landedex.Entities.SpamEmail", b =>
                {
                    b.Property<string>("Domain")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);

                    b.HasKey("Domain");

                    b.ToTable("SpamEmails");
                });

            // Two-part key of Name and Type, both CITEXT, so "Foo"/"Bar" and "foo"/"bar" are the
            // same setting.
            modelBuilder.Entity("Landedex.Entities.SystemSetting", b =>
                {
                    b.Property<string>("Name")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(128);

                    b.Property<string>("Type")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(128);

                    b.Property<string>("Value");

                    b.HasKey("Name", "Type");

                    b.ToTable("SystemSettings");
                });

            // Every external username below has a filtered unique index: many users may leave one
            // empty (null), but a filled-in name maps to one user. CITEXT makes the match ignore
            // case.
            modelBuilder.Entity("Landedex.Entities.User", b =>
                {
                    b.Property<int>("UserId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ApiToken")
                        .HasMaxLength(200);

                    b.Property<DateTimeOffset?>("ApiTokenGenerated");

                    b.Property<string>("BitBucketUsername")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset>("Created");

                    // Required and unique with no filter, so every user has exactly one email no
                    // other user shares, compared without case.
                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("CITEXT")
                        .HasMaxLength(256);

                    b.Property<string>("EmailVerificationToken")
                        .HasMaxLength(50);

                    // DateTime without offset, unlike Created and Updated on this entity.
                    b.Property<DateTime?>("EmailVerificationTokenIssued");

                    b.Property<string>("FailedBuildNotification");

                    b.Property<string>("FailedDeploymentNotification");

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
                        .HasMaxLength(50);

                    b.Property<bool>("NotifyWhenBuildStatusChangedOnly");

                    b.Property<bool>("NotifyWhenDeploymentStatusChangedOnly");

                    b.Property<int>("PageSize");

                    b.Property<string>("Password");

                    b.Property<string>("ResetPasswordToken");

                    b.Property<DateTime?>("ResetPasswordTokenIssued");

                    b.Property<string>("Salt");

                    b.Property<string>("StashUsername")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(100);

                    b.Property<string>("SuccessfulBuildNotification");

                    b.Property<string>("SuccessfulDeploymentNotification");

                    b.Property<bool>("TwoFactorAuthEnabled");

                    b.Property<string>("TwoFactorAuthKey");

                    b.Property<string>("TwoFactorAuthRecoveryCodes");

                    b.Property<bool>("UnverifiedEmail");

                    b.Property<DateTimeOffset?>("Updated");

                    b.Property<string>("VerificationEmailIPAddress");

                    b.Property<string>("VsoUsername")
                        .HasColumnType("CITEXT")
                        .HasMaxLength(200);

                    b.HasKey("UserId");

                    // Non-null API tokens are unique among users, and nulls are exempt.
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
                    // String key of 30 characters, supplied on insert.
                    b.Property<string>("UserInvitationId")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(30);

                    b.Property<int>("AccountId");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("Email")
                        .HasColumnType("CITEXT");

                    b.Property<int>("RoleId");

                    b.HasKey("UserInvitationId");

                    b.HasIndex("AccountId");

                    b.HasIndex("RoleId");

                    b.ToTable("UserInvitations");
                });

            // Relationship pass. Foreign keys are declared here after all entities exist. Where no
            // OnDelete is given the link is optional, and the database does not cascade deletes
            // along it.
            modelBuilder.Entity("Landedex.Entities.Account", b =>
                {
                    // Account and Plan both point at BuildWorkerImage with optional links. An
                    // image can be a default for many accounts and plans.
                    b.HasOne("Landedex.Entities.BuildWorkerImage", "DefaultBuildWorkerImage")
                        .WithMany()
                        .HasForeignKey("DefaultBuildWorkerImageId");

                    // Optional link to Plan by string key. There is no cascade, so removing a plan
                    // does not remove accounts through the database.
                    b.HasOne("Landedex.Entities.Plan", "Plan")
                        .WithMany()
                        .HasForeignKey("PlanId");
                });

            // Queued jobs are removed with their account. The Build, BuildJob and Project links
            // use Restrict, so any of those rows cannot be deleted while a queued job still points
            // at it.
            modelBuilder.Entity("Landedex.Entities.AccountQueuedJob", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("QueuedJobs")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Restrict: delete the queued job first, then the build.
                    b.HasOne("Landedex.Entities.Build", "Build")
                        .WithMany()
                        .HasForeignKey("BuildId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany()
                        .HasForeignKey("JobId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            // The one-to-one policy is deleted with the account.
            modelBuilder.Entity("Landedex.Entities.AccountRetentionPolicy", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithOne("AccountRetentionPolicy")
                        .HasForeignKey("Landedex.Entities.AccountRetentionPolicy", "AccountId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting an account or a user removes the membership. A role cannot be deleted while
            // any member still holds it (Restrict).
            modelBuilder.Entity("Landedex.Entities.AccountUser", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("Users")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Optional team link with no cascade. A membership may come from a GitHub team
                    // or stand alone.
                    b.HasOne("Landedex.Entities.GitHubTeam", "GitHubTeam")
                        .WithMany("Members")
                        .HasForeignKey("GitHubTeamId");

                    // Restrict: move members off a role before deleting it.
                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany("Members")
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Landedex.Entities.User", "User")
                        .WithMany("Accounts")
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Optional with no cascade, so artifacts are not removed through the database when
            // their build job goes.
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
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // One-to-one, settings die with their storage. BuildCacheSettings, BuildCloudSettings,
            // DeploymentEnvironmentSettings and DeploymentSettings follow the same pattern.
            modelBuilder.Entity("Landedex.Entities.ArtifactStorageSettings", b =>
                {
                    b.HasOne("Landedex.Entities.ArtifactStorage", "ArtifactStorage")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.ArtifactStorageSettings", "ArtifactStorageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Branch, pull request and tag links are optional with no cascade. Only the project
            // link cascades, so deleting a project removes its builds.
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
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Branch, pull request and tag rows cascade from Project on their own, alongside the
            // builds that refer to them.
            modelBuilder.Entity("Landedex.Entities.BuildBranch", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.BuildCache", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.BuildCacheSettings", b =>
                {
                    b.HasOne("Landedex.Entities.BuildCache", "BuildCache")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.BuildCacheSettings", "BuildCacheId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloud", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudGroup", b =>
                {
                    b.HasOne("Landedex.Entities.BuildCloud", "BuildCloud")
                        .WithMany("Groups")
                        .HasForeignKey("BuildCloudId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Running job rows cascade from the account. Cloud, build, build job and project links
            // use Restrict, so those rows cannot be deleted while a job row still refers to them.
            modelBuilder.Entity("Landedex.Entities.BuildCloudJob", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("RunningJobs")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Landedex.Entities.ArtifactStorage", "ArtifactStorage")
                        .WithMany()
                        .HasForeignKey("ArtifactStorageId");

                    b.HasOne("Landedex.Entities.BuildCache", "BuildCache")
                        .WithMany()
                        .HasForeignKey("BuildCacheId");

                    // Restrict: a build cloud cannot be deleted while it still has job rows.
                    b.HasOne("Landedex.Entities.BuildCloud", "BuildCloud")
                        .WithMany("BuildJobs")
                        .HasForeignKey("BuildCloudId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Landedex.Entities.Build", "Build")
                        .WithMany()
                        .HasForeignKey("BuildId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Landedex.Entities.BuildWorkerImage", "BuildWorkerImage")
                        .WithMany()
                        .HasForeignKey("BuildWorkerImageId");

                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany()
                        .HasForeignKey("JobId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudSettings", b =>
                {
                    b.HasOne("Landedex.Entities.BuildCloud", "BuildCloud")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.BuildCloudSettings", "BuildCloudId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.BuildConfiguration", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithOne("Configuration")
                        .HasForeignKey("Landedex.Entities.BuildConfiguration", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Cascades from both Build and Job, so removing either one removes the build job.
            modelBuilder.Entity("Landedex.Entities.BuildJob", b =>
                {
                    b.HasOne("Landedex.Entities.Build", "Build")
                        .WithMany("Jobs")
                        .HasForeignKey("BuildId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Landedex.Entities.BuildWorkerImage", "BuildWorkerImage")
                        .WithMany()
                        .HasForeignKey("BuildWorkerImageId");

                    // Shares the Job key. WithMany is declared, but since JobId is also the
                    // primary key here, each Job has at most one BuildJob.
                    b.HasOne("Landedex.Entities.Job", "Job")
                        .WithMany()
                        .HasForeignKey("JobId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Compilation messages and tests hang off build jobs through optional links with no
            // cascade.
            modelBuilder.Entity("Landedex.Entities.BuildJobCompilationMessage", b =>
                {
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany("CompilationMessages")
                        .HasForeignKey("BuildJobId");
                });

            // One-to-one performance row, deleted with its build job.
            modelBuilder.Entity("Landedex.Entities.BuildJobPerformanceCounter", b =>
                {
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithOne("PerformanceCounters")
                        .HasForeignKey("Landedex.Entities.BuildJobPerformanceCounter", "JobId")
                        .OnDelete(DeleteBehavior.Cascade);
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
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.BuildPullRequest", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.BuildTag", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Optional owner. Images with a null AccountId are not tied to any account.
            modelBuilder.Entity("Landedex.Entities.BuildWorkerImage", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId");
                });

            // Deployments cascade from their environment. The BuildJob and Project links are
            // optional with no cascade.
            modelBuilder.Entity("Landedex.Entities.Deployment", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithMany("Deployments")
                        .HasForeignKey("DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade);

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
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Access rights cascade from the environment but block role deletion (Restrict). The
            // project access right block below does the same.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentAccessRight", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithMany("AccessRights")
                        .HasForeignKey("DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            // Deleting an environment removes its project links. A project cannot be deleted while
            // an environment still lists it (Restrict).
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentProject", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithMany("Projects")
                        .HasForeignKey("DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("Environments")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentSettings", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.DeploymentEnvironmentSettings", "DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentTag", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithMany("Tags")
                        .HasForeignKey("DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Cascades from both Deployment and Job.
            modelBuilder.Entity("Landedex.Entities.DeploymentJob", b =>
                {
                    b.HasOne("Landedex.Entities.Deployment", "Deployment")
                        .WithMany("Jobs")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Landedex.Entities.Job", "Job")
                        .WithMany()
                        .HasForeignKey("JobId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentMessage", b =>
                {
                    b.HasOne("Landedex.Entities.Deployment", "Deployment")
                        .WithMany("Messages")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentSettings", b =>
                {
                    b.HasOne("Landedex.Entities.Deployment", "Deployment")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.DeploymentSettings", "DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.GitHubAppInstallation", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("GitHubAppInstallations")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.GitHubMarketplacePurchase", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithOne("GitHubMarketplacePurchase")
                        .HasForeignKey("Landedex.Entities.GitHubMarketplacePurchase", "AccountId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.GitHubTeam", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("GitHubTeams")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            // Optional link with no cascade: job messages are not removed through the database
            // when the job goes.
            modelBuilder.Entity("Landedex.Entities.JobMessage", b =>
                {
                    b.HasOne("Landedex.Entities.Job", "Job")
                        .WithMany("Messages")
                        .HasForeignKey("JobId");
                });

            // Feeds cascade from the account. The optional project link does not cascade, so
            // project-level feeds are not removed with the project.
            modelBuilder.Entity("Landedex.Entities.NuGetFeed", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("NuGetFeeds")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("NuGetFeeds")
                        .HasForeignKey("ProjectId");
                });

            // The link row is removed when either the feed or the package is deleted. The other
            // side survives.
            modelBuilder.Entity("Landedex.Entities.NuGetFeedPackage", b =>
                {
                    b.HasOne("Landedex.Entities.NuGetFeed", "NuGetFeed")
                        .WithMany("Packages")
                        .HasForeignKey("NuGetFeedId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Landedex.Entities.NuGetPackage", "NuGetPackage")
                        .WithMany("Feeds")
                        .HasForeignKey("NuGetPackageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Both links are optional with no cascade, so packages are not removed through the
            // database when their artifact or storage goes.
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

            // Two links to the same Plan table. Deleting a plan removes its own upgrade list
            // (Cascade), but a plan named as an upgrade target cannot be deleted while listed
            // (Restrict).
            modelBuilder.Entity("Landedex.Entities.PlanUpgrade", b =>
                {
                    b.HasOne("Landedex.Entities.Plan", "Plan")
                        .WithMany()
                        .HasForeignKey("PlanId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Landedex.Entities.Plan", "UpgradePlan")
                        .WithMany()
                        .HasForeignKey("UpgradePlanId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            // Projects cascade from the account. CurrentBuild is optional and does not cascade,
            // which keeps the cycle with Build.ProjectId from deleting along both paths.
            modelBuilder.Entity("Landedex.Entities.Project", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("Projects")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Landedex.Entities.Build", "CurrentBuild")
                        .WithMany()
                        .HasForeignKey("CurrentBuildId");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectAccessRight", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("AccessRights")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Landedex.Entities.ProjectDeployKey", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithOne("RepositoryDeployKey")
                        .HasForeignKey("Landedex.Entities.ProjectDeployKey", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.ProjectRetentionPolicy", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithOne("ProjectRetentionPolicy")
                        .HasForeignKey("Landedex.Entities.ProjectRetentionPolicy", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.ProjectTag", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("Tags")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Roles cascade from the account. Restrict links from members, access rights, teams
            // and invitations block deleting a role on its own while they exist.
            modelBuilder.Entity("Landedex.Entities.Role", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("Roles")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Landedex.Entities.Schedule", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Invitations are removed with their account. The role link uses Restrict like the
            // other role references.
            modelBuilder.Entity("Landedex.Entities.UserInvitation", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("UserInvitations")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict);
                });
        }
    }
}
