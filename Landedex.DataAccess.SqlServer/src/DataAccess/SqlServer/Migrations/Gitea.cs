/*
 * Adds the nullable GiteaAuthorizationJson column to the Accounts table, and records the full
 * entity model of SqlServerLandedexDatabaseContext as it stands once that column exists. Up and
 * Down are inverse steps run by the EF Core migrations runner: Up adds the column and Down drops
 * it again. BuildTargetModel sends nothing to the database. It describes every table, column, key,
 * index and foreign key by string name, so migration tooling can read the schema at this step. It
 * first declares each entity's columns, key, indexes and table, then visits the entities a second
 * time to attach the relationships between them.
 */
using Landedex.DataAccess.SqlServer;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace Landedex.DataAccess.SqlServer.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to SqlServerLandedexDatabaseContext, so it is
    /// applied only for that context. The id in the Migration attribute orders it among the other
    /// migrations and is the key written to the migrations history table once it is applied.
    /// Renaming it makes an updated database look as though this step never ran.
    /// </summary>
    [DbContext(typeof(SqlServerLandedexDatabaseContext))]
    [Migration("20190831171437_Gitea")]
    public class Gitea : Migration
    {
        /// <summary>
        /// The column is nullable, so rows already in Accounts get NULL and no default value is
        /// needed; a non-nullable column would need a default for those existing rows. No length or
        /// column type is given, so the SQL Server provider picks one from the CLR type, which for
        /// a string is nvarchar(max). That matches the unbounded GiteaAuthorizationJson property
        /// declared for Account in BuildTargetModel below.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) {
            // The first argument is the column name and the second is the table name; swapping
            // them would aim the change at a table called GiteaAuthorizationJson.
            migrationBuilder.AddColumn<string>("GiteaAuthorizationJson", "Accounts", nullable: true);
        }

        /// <summary>
        /// Reverses Up by removing the column. Every value stored in GiteaAuthorizationJson is
        /// discarded and does not come back if Up is applied again, which only recreates an empty
        /// nullable column. Running Down where the column does not exist makes the DROP COLUMN
        /// statement fail.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) {
            migrationBuilder.DropColumn("GiteaAuthorizationJson", "Accounts");
        }

        /// <summary>
        /// Describes the whole model after this step, not only the change; the
        /// GiteaAuthorizationJson property on Account is where it differs from the step before.
        /// Nothing here is executed against the database. Editing this method alters no table, only
        /// the model the tooling records for this point in the history.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder) {
            // MaxIdentifierLength 128 is SQL Server's limit on identifier length; EF Core shortens
            // the key, index and constraint names it derives so they fit. The model-wide
            // IdentityColumn strategy turns integer keys marked ValueGeneratedOnAdd into IDENTITY
            // columns whose values the database assigns. The ProductVersion annotation is only
            // metadata and shapes no column.
            modelBuilder
                .HasAnnotation("ProductVersion", "3.0.0-preview7.19362.6")
                .HasAnnotation("Relational:MaxIdentifierLength", 128)
                .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

            // Entities are named by string rather than by CLR type, so this description stays
            // fixed when the Account class changes later. The block lists the columns, key,
            // indexes and table name; the foreign keys to BuildWorkerImage and Plan are added in
            // the relationship section near the end of the method.
            modelBuilder.Entity("Landedex.Entities.Account", b =>
                {
                    // ValueGeneratedOnAdd together with the IdentityColumn strategy makes
                    // AccountId an IDENTITY column. Inserts leave the value to SQL Server, and EF
                    // Core copies the assigned number back onto the entity after SaveChanges, so a
                    // new Account shows its real id only after saving.
                    b.Property<int>("AccountId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    // A string property with no HasMaxLength and no IsRequired, like this one,
                    // becomes a nullable nvarchar(max) column. SQL Server cannot use nvarchar(max)
                    // as an index key, and every key or indexed string column in this model
                    // carries an explicit length.
                    b.Property<string>("AccountQuotas");

                    // Non-nullable value types such as bool, int and DateTimeOffset become NOT
                    // NULL columns. An Account saved without setting this flag stores false, not
                    // NULL.
                    b.Property<bool>("AllowArtifactStorageOverride");

                    b.Property<bool>("AllowBuildCacheOverride");

                    b.Property<bool>("AllowBuildCloudOverride");

                    b.Property<bool>("AllowCustomBuildEnvironment");

                    b.Property<int>("ArtifactStorageSize");

                    b.Property<string>("BillingAddress");

                    b.Property<string>("BillingCity");

                    b.Property<string>("BillingCountry");

                    b.Property<string>("BillingEmail");

                    b.Property<string>("BillingState");

                    b.Property<string>("BillingZip");

                    // One of several nullable nvarchar(max) columns on Accounts whose names end in
                    // AuthorizationJson. The database stores the text as given and does not check
                    // that it is JSON. GiteaAuthorizationJson further down has the same shape.
                    b.Property<string>("BitBucketAuthorizationJson");

                    b.Property<bool>("Blocked");

                    b.Property<int>("BuildCacheSize");

                    b.Property<string>("BuildCloudName");

                    b.Property<string>("BuildQuotas");

                    b.Property<int>("BuildTimeoutMinutes");

                    // A nullable value type such as DateTimeOffset? allows NULL, so this column
                    // can stay empty. Created, just below, is a plain DateTimeOffset and is always
                    // written, as the CLR default if nothing else is set.
                    b.Property<DateTimeOffset?>("CancellationDate");

                    b.Property<string>("CompanyName");

                    b.Property<DateTimeOffset>("Created");

                    // HasMaxLength(50) gives nvarchar(50). Longer values are rejected by SQL
                    // Server when the row is written. The bounded length also lets the column
                    // serve as the key of the filtered unique index declared below.
                    b.Property<string>("CustomerId")
                        .HasMaxLength(50);

                    // Optional foreign key to BuildWorkerImages; it is wired up in the
                    // relationship section. Being int?, the column accepts NULL, so an account
                    // need not reference any image.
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

                    // This is the column Up adds: a nullable string with no length, so
                    // nvarchar(max). It has the same shape as the other AuthorizationJson columns
                    // on Accounts.
                    b.Property<string>("GiteaAuthorizationJson");

                    b.Property<bool>("IsAdmin");

                    b.Property<string>("KilnAuthorizationJson");

                    b.Property<bool>("ManualPayments");

                    // IsRequired makes the column NOT NULL, and HasMaxLength(200) makes it
                    // nvarchar(200). Because no row can hold NULL here, the unique index on Name
                    // below needs no filter.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.Property<string>("Notes");

                    b.Property<DateTimeOffset?>("PlanEnd");

                    // PlanId is a nullable string foreign key into Plans. Its length of 128 is the
                    // same as the length of the Plans.PlanId key it references.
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

                    // Single-column primary key on the IDENTITY column. By SQL Server's default,
                    // the primary key becomes the clustered index unless configured otherwise, and
                    // nothing here configures otherwise.
                    b.HasKey("AccountId");

                    // A plain unique index in SQL Server treats NULL as a value, so only one row
                    // could leave CustomerId empty. The filter keeps NULL rows out of the index.
                    // With it, two accounts with no CustomerId are both accepted, while a second
                    // account using the same non-null CustomerId fails on insert.
                    b.HasIndex("CustomerId")
                        .IsUnique()
                        .HasFilter("[CustomerId] IS NOT NULL");

                    // A non-unique index supporting the DefaultBuildWorkerImageId foreign key. It
                    // speeds up joins, and the lookup the database makes when an image row is
                    // deleted.
                    b.HasIndex("DefaultBuildWorkerImageId");

                    // The same filtered-unique pattern as CustomerId: any number of accounts may
                    // have no EnterpriseLicenseId, but each non-null value may belong to only one
                    // account.
                    b.HasIndex("EnterpriseLicenseId")
                        .IsUnique()
                        .HasFilter("[EnterpriseLicenseId] IS NOT NULL");

                    // Account names are unique across the whole table, not per owner. Inserting or
                    // renaming an account to an existing name fails with a duplicate-key error.
                    b.HasIndex("Name")
                        .IsUnique();

                    // Not unique, because many accounts can point at the same plan. It serves
                    // lookups by plan and the foreign key to Plans.
                    b.HasIndex("PlanId");

                    // A filtered unique index again: WebhookId values never repeat across
                    // accounts, while accounts with no WebhookId are left out of the index.
                    b.HasIndex("WebhookId")
                        .IsUnique()
                        .HasFilter("[WebhookId] IS NOT NULL");

                    // Accounts is the table that Up and Down change. Renaming it here without a
                    // matching RenameTable step would leave this model and the database out of
                    // step.
                    b.ToTable("Accounts");
                });

            // Keyed by the string JobId, which is also a foreign key into BuildJobs (see the
            // relationship section). So a build job has at most one row in AccountQueuedJobs, and
            // the key value is supplied by the caller, not generated.
            modelBuilder.Entity("Landedex.Entities.AccountQueuedJob", b =>
                {
                    b.Property<string>("JobId")
                        .HasMaxLength(128);

                    // AccountId, BuildId and ProjectId are plain int columns and therefore NOT
                    // NULL. Each is a required foreign key, so a queued job always names an
                    // existing account, build and project.
                    b.Property<int>("AccountId");

                    b.Property<string>("ArtifactStorageOverride");

                    b.Property<string>("BackupCloudOverride");

                    b.Property<int>("BuildId");

                    // BuildPriority, MaxJobsPerGroup and MaxJobsPerProject are int? and may be
                    // NULL. The override columns are unbounded nullable strings.
                    b.Property<int?>("BuildPriority");

                    b.Property<string>("CacheOverride");

                    b.Property<string>("CloudOverride");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("ImageOverride");

                    b.Property<int?>("MaxJobsPerGroup");

                    b.Property<int?>("MaxJobsPerProject");

                    b.Property<int>("ProjectId");

                    // The key has no value generation: a string key is never IDENTITY, so each
                    // insert must carry a JobId that is not already present.
                    b.HasKey("JobId");

                    // Separate non-unique indexes on each int foreign key. Without them, each
                    // lookup the database makes when an account, build or project is deleted would
                    // scan AccountQueuedJobs.
                    b.HasIndex("AccountId");

                    b.HasIndex("BuildId");

                    b.HasIndex("ProjectId");

                    b.ToTable("AccountQueuedJobs");
                });

            // The key is the owning account's id, copied rather than generated (there is no
            // ValueGeneratedOnAdd). That makes each row a one-to-one extension of an Accounts row.
            // A second policy for the same account violates the primary key.
            modelBuilder.Entity("Landedex.Entities.AccountRetentionPolicy", b =>
                {
                    b.Property<int>("AccountId");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<int>("DeleteBuildsOlderThanDays");

                    // This day count is int? and may be NULL, unlike DeleteBuildsOlderThanDays
                    // above, which is a required int and defaults to 0 when not set.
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

            // A link table between Accounts and Users that also stores per-membership settings:
            // the API token, notification choices, role and team.
            modelBuilder.Entity("Landedex.Entities.AccountUser", b =>
                {
                    b.Property<int>("AccountId");

                    b.Property<int>("UserId");

                    // nvarchar(200), nullable. It is covered by a filtered unique index below, so
                    // two memberships never share the same non-null token.
                    b.Property<string>("ApiToken")
                        .HasMaxLength(200);

                    b.Property<DateTimeOffset?>("ApiTokenGenerated");

                    b.Property<string>("FailedBuildNotification");

                    b.Property<string>("FailedDeploymentNotification");

                    // An optional link to GitHubTeams; NULL means the membership is not tied to a
                    // team.
                    b.Property<int?>("GitHubTeamId");

                    b.Property<bool>("IsCollaborator");

                    b.Property<bool>("IsOwner");

                    b.Property<bool>("NotifyWhenBuildStatusChangedOnly");

                    b.Property<bool>("NotifyWhenDeploymentStatusChangedOnly");

                    // RoleId is a required int, so every membership carries a role. The foreign
                    // key to Roles is declared in the relationship section.
                    b.Property<int>("RoleId");

                    b.Property<string>("SuccessfulBuildNotification");

                    b.Property<string>("SuccessfulDeploymentNotification");

                    // The composite key allows each user to be linked to a given account only
                    // once; a second row for the same (AccountId, UserId) pair fails. AccountId is
                    // the leading column, so the key also serves lookups by account. Lookups by
                    // UserId alone need the separate UserId index below.
                    b.HasKey("AccountId", "UserId");

                    // The filter lets any number of memberships have no token, while a non-null
                    // token must be unique across all memberships.
                    b.HasIndex("ApiToken")
                        .IsUnique()
                        .HasFilter("[ApiToken] IS NOT NULL");

                    b.HasIndex("GitHubTeamId");

                    b.HasIndex("RoleId");

                    b.HasIndex("UserId");

                    b.ToTable("AccountUsers");
                });

            // Artifacts use an IDENTITY key. BuildJobId is an optional string link to
            // BuildJobs.JobId, so an artifact row may exist without a job.
            modelBuilder.Entity("Landedex.Entities.Artifact", b =>
                {
                    b.Property<int>("ArtifactId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    // Its length matches BuildJobs.JobId. As an indexed column it needs a bound,
                    // and it is part of the composite unique index below.
                    b.Property<string>("BuildJobId")
                        .HasMaxLength(128);

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("FileName")
                        .HasMaxLength(255);

                    b.Property<bool>("IsDeleted");

                    b.Property<bool>("IsProcessedDeleted");

                    b.Property<string>("Name");

                    // long? maps to a nullable bigint, so sizes above int's 2,147,483,647 fit.
                    b.Property<long?>("Size");

                    b.Property<string>("Type");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("ArtifactId");

                    // Non-unique single-column indexes on Created, IsDeleted and
                    // IsProcessedDeleted. They help queries that filter on these columns; they
                    // enforce nothing.
                    b.HasIndex("Created");

                    b.HasIndex("IsDeleted");

                    b.HasIndex("IsProcessedDeleted");

                    // Unique over the pair, but the filter drops any row where either column is
                    // NULL. Two rows (job "a", NULL) are both accepted; two rows ("a", "out.zip")
                    // are not. The uniqueness rule applies only when both values are set.
                    b.HasIndex("BuildJobId", "FileName")
                        .IsUnique()
                        .HasFilter("[BuildJobId] IS NOT NULL AND [FileName] IS NOT NULL");

                    b.ToTable("Artifacts");
                });

            // Artifact storages belong to an account. Their settings live one-to-one in
            // ArtifactStorageSettings, which shares this key.
            modelBuilder.Entity("Landedex.Entities.ArtifactStorage", b =>
                {
                    b.Property<int>("ArtifactStorageId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("AccountId");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .HasMaxLength(100);

                    b.Property<string>("StorageType")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("ArtifactStorageId");

                    // Names are unique per account, not globally. Accounts 1 and 2 may each have a
                    // storage named "main", but account 1 cannot have two. AccountId is a non-null
                    // int, so only Name needs the IS NOT NULL filter, and storages without a name
                    // never clash.
                    b.HasIndex("AccountId", "Name")
                        .IsUnique()
                        .HasFilter("[Name] IS NOT NULL");

                    b.ToTable("ArtifactStorages");
                });

            // The key is the ArtifactStorageId of the owning storage, with no generation. At most
            // one settings row exists per storage, and the row is removed with it (cascade, see
            // below).
            modelBuilder.Entity("Landedex.Entities.ArtifactStorageSettings", b =>
                {
                    b.Property<int>("ArtifactStorageId");

                    b.Property<string>("SettingsJson");

                    b.HasKey("ArtifactStorageId");

                    b.ToTable("ArtifactStorageSettings");
                });

            // A single-column table whose primary key is the address itself. Adding the same
            // address twice fails on the key, and there is nothing else to update.
            modelBuilder.Entity("Landedex.Entities.BlacklistedIP", b =>
                {
                    b.Property<string>("Address")
                        .HasMaxLength(16);

                    b.HasKey("Address");

                    b.ToTable("BlacklistedIPs");
                });

            // Builds use an IDENTITY key and hang off a required Project. The branch, pull request
            // and tag links are optional int? foreign keys into BuildBranches, BuildPullRequests
            // and BuildTags.
            modelBuilder.Entity("Landedex.Entities.Build", b =>
                {
                    b.Property<int>("BuildId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("AuthorEmail");

                    b.Property<string>("AuthorName");

                    b.Property<string>("AuthorUsername");

                    // Bounded at nvarchar(200) but not indexed. The length limit still makes SQL
                    // Server reject longer branch names.
                    b.Property<string>("Branch")
                        .HasMaxLength(200);

                    // int? foreign key into BuildBranches; NULL when the build has no branch row.
                    b.Property<int?>("BuildBranchId");

                    b.Property<int>("BuildNumber");

                    b.Property<int?>("BuildPullRequestId");

                    b.Property<int?>("BuildTagId");

                    b.Property<string>("CommitId");

                    // Committed is a non-null DateTimeOffset, whereas Started, Finished and
                    // Updated further down are nullable and can stay NULL until they are set.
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

                    // Stored as nvarchar(20) text, not as a number. It is separate from
                    // BuildPullRequestId, which is the int foreign key into BuildPullRequests.
                    b.Property<string>("PullRequestId")
                        .HasMaxLength(20);

                    b.Property<string>("PullRequestName");

                    b.Property<DateTimeOffset?>("Started");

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

                    // Within one project each non-null Version appears at most once. Two projects
                    // may both have version "1.0.5", and builds with a NULL Version are not
                    // checked.
                    b.HasIndex("ProjectId", "Version")
                        .IsUnique()
                        .HasFilter("[Version] IS NOT NULL");

                    // The second of three tables, with BuildJobs and Projects, that point at one
                    // another. Projects reference Builds through CurrentBuildId, and Builds
                    // reference Projects through ProjectId.
                    b.ToTable("Builds");
                });

            // BuildBranch rows belong to a project. Name and ProjectId are indexed separately and
            // neither index is unique, so the schema itself does not stop two rows with the same
            // name in one project.
            modelBuilder.Entity("Landedex.Entities.BuildBranch", b =>
                {
                    b.Property<int>("BuildBranchId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    // FirstBuilt and LastBuilt are non-null DateTimeOffset columns, so both are
                    // written on insert.
                    b.Property<DateTimeOffset>("FirstBuilt");

                    b.Property<DateTimeOffset>("LastBuilt");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.Property<int>("ProjectId");

                    b.HasKey("BuildBranchId");

                    b.HasIndex("Name");

                    b.HasIndex("ProjectId");

                    b.ToTable("BuildBranches");
                });

            // The same shape as ArtifactStorages: an IDENTITY key, a required account, and a name
            // that is unique per account when not NULL.
            modelBuilder.Entity("Landedex.Entities.BuildCache", b =>
                {
                    b.Property<int>("BuildCacheId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("AccountId");

                    b.Property<string>("CacheType")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset>("Created");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("BuildCacheId");

                    // Per-account unique name with a NULL-excluding filter. Account 1 may have
                    // caches "a" and "b", and account 2 may also have "a".
                    b.HasIndex("AccountId", "Name")
                        .IsUnique()
                        .HasFilter("[Name] IS NOT NULL");

                    b.ToTable("BuildCaches");
                });

            // A one-to-one settings row keyed by the cache's own id; removed when the cache is
            // removed.
            modelBuilder.Entity("Landedex.Entities.BuildCacheSettings", b =>
                {
                    b.Property<int>("BuildCacheId");

                    b.Property<string>("SettingsJson");

                    b.HasKey("BuildCacheId");

                    b.ToTable("BuildCacheSettings");
                });

            // Build clouds belong to an account and hold capacity, failure and fallback settings.
            // Their settings JSON sits one-to-one in BuildCloudSettings.
            modelBuilder.Entity("Landedex.Entities.BuildCloud", b =>
                {
                    b.Property<int>("BuildCloudId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("AccountId");

                    // ArtifactStorageName and BuildCacheName are plain unbounded strings, not
                    // foreign keys. The database neither checks that a storage or cache with that
                    // name exists nor follows a rename.
                    b.Property<string>("ArtifactStorageName");

                    b.Property<string>("BuildCacheName");

                    b.Property<int?>("BusyWorkers");

                    b.Property<string>("CloudType")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset>("Created");

                    b.Property<bool>("Disabled");

                    // FailedStartsCount is a required int, while the failure and timeout settings
                    // after it are int? and may be NULL.
                    b.Property<int>("FailedStartsCount");

                    b.Property<int?>("FailureAttempts");

                    b.Property<int?>("FailureBackoffTimeSeconds");

                    b.Property<string>("GroupDistributionStrategy")
                        .HasMaxLength(50);

                    b.Property<string>("HostAuthorizationToken")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted");

                    b.Property<int?>("JobStartAttempts");

                    b.Property<string>("JobStartFailureFallbackCloudName");

                    b.Property<int?>("JobStartTimeoutSeconds");

                    b.Property<DateTimeOffset?>("LastFailed");

                    b.Property<DateTimeOffset?>("LastSeenOnline");

                    b.Property<string>("Name")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset?>("PlannedShutdownTime");

                    // Like JobStartFailureFallbackCloudName above, this refers to another cloud by
                    // name in free text; no foreign key links it to BuildClouds.
                    b.Property<string>("ProvisionFallbackCloudName");

                    b.Property<DateTimeOffset?>("Updated");

                    b.Property<int>("WorkersCapacity");

                    b.HasKey("BuildCloudId");

                    // Cloud names are unique per account when set, with the same NULL-excluding
                    // filter used for storages and caches.
                    b.HasIndex("AccountId", "Name")
                        .IsUnique()
                        .HasFilter("[Name] IS NOT NULL");

                    b.ToTable("BuildClouds");
                });

            // Groups hang off a build cloud through a required BuildCloudId. Name is indexed but
            // not unique, so the same group name may repeat within or across clouds.
            modelBuilder.Entity("Landedex.Entities.BuildCloudGroup", b =>
                {
                    b.Property<int>("BuildCloudGroupId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("BuildCloudId");

                    b.Property<string>("Name")
                        .HasMaxLength(30);

                    b.HasKey("BuildCloudGroupId");

                    b.HasIndex("BuildCloudId");

                    b.HasIndex("Name");

                    b.ToTable("BuildCloudGroups");
                });

            // BuildCloudJobs record jobs running on a cloud worker. The table references accounts,
            // builds, jobs, projects, storages, caches and images, and most of these links are
            // declared in the relationship section.
            modelBuilder.Entity("Landedex.Entities.BuildCloudJob", b =>
                {
                    // WorkerId, BuildCloudId and JobId together form the key. All three are
                    // bounded or int, since SQL Server requires key columns to fit in an index.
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

                    b.Property<string>("CloudOrGroupName");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<int>("FailedStartsCount");

                    b.Property<string>("GroupName")
                        .HasMaxLength(128);

                    b.Property<int>("ProjectId");

                    b.Property<DateTimeOffset?>("Updated");

                    // The three-part key allows one row per (worker, cloud, job) combination; the
                    // same job may appear under another worker or cloud. Only WorkerId leads the
                    // key, so BuildCloudId and JobId get their own indexes below.
                    b.HasKey("WorkerId", "BuildCloudId", "JobId");

                    // One non-unique index per foreign key column. They serve joins and the
                    // lookups the database makes when a referenced account, build, project,
                    // storage, cache, image or cloud row is deleted.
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

            // Settings JSON for a build cloud, kept one-to-one under the cloud's own id.
            modelBuilder.Entity("Landedex.Entities.BuildCloudSettings", b =>
                {
                    b.Property<int>("BuildCloudId");

                    b.Property<string>("SettingsJson");

                    b.HasKey("BuildCloudId");

                    b.ToTable("BuildCloudSettings");
                });

            // The configuration row is keyed by ProjectId with no generation, so each project has
            // at most one configuration, and it is removed with the project.
            modelBuilder.Entity("Landedex.Entities.BuildConfiguration", b =>
                {
                    b.Property<int>("ProjectId");

                    b.Property<string>("ConfigurationJson");

                    b.HasKey("ProjectId");

                    b.ToTable("BuildConfigurations");
                });

            // BuildJobs is keyed by JobId, which is also a foreign key into Jobs. A build job is
            // an extension of a Jobs row with the same id, and that Jobs row must exist first.
            modelBuilder.Entity("Landedex.Entities.BuildJob", b =>
                {
                    b.Property<string>("JobId")
                        .HasMaxLength(128);

                    b.Property<bool>("AllowFailure");

                    // ArtifactStorageId, BuildCacheId and BuildCloudId are nullable ints with no
                    // relationship declared for them in this model, so the database does not check
                    // them against any table.
                    b.Property<int?>("ArtifactStorageId");

                    b.Property<string>("ArtifactsStoragePath");

                    b.Property<int?>("ArtifactsTotal");

                    b.Property<int?>("BuildCacheId");

                    b.Property<int?>("BuildCloudId");

                    b.Property<int>("BuildId");

                    b.Property<int?>("BuildWorkerImageId");

                    // Compilation message and test counts are int? columns, left NULL until set.
                    b.Property<int?>("CompilationMessagesError");

                    b.Property<int?>("CompilationMessagesTotal");

                    b.Property<int?>("CompilationMessagesWarning");

                    b.Property<int?>("TestsFailed");

                    b.Property<int?>("TestsPassed");

                    b.Property<int?>("TestsTotal");

                    // JobId is already the primary key, so it needs no separate index; only
                    // BuildId and BuildWorkerImageId get one.
                    b.HasKey("JobId");

                    b.HasIndex("BuildId");

                    b.HasIndex("BuildWorkerImageId");

                    b.ToTable("BuildJobs");
                });

            // An IDENTITY key with an optional BuildJobId string link. Messages can exist with a
            // NULL job id.
            modelBuilder.Entity("Landedex.Entities.BuildJobCompilationMessage", b =>
                {
                    b.Property<int>("BuildJobCompilationMessageId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("BuildJobId")
                        .HasMaxLength(128);

                    b.Property<string>("Category");

                    // Column and Line are nullable ints, so a message need not point at a position
                    // in a file.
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

            // One counter row per job, keyed by the job's own JobId. Every metric column is
            // non-nullable, so each must be written, even if only as 0.
            modelBuilder.Entity("Landedex.Entities.BuildJobPerformanceCounter", b =>
                {
                    b.Property<string>("JobId")
                        .HasMaxLength(128);

                    b.Property<int>("CpuGuestRuntimeAvg");

                    b.Property<int>("DiskReadBytesSecAvg");

                    b.Property<int>("DiskReadBytesSecMax");

                    // Byte totals are long (bigint), while per-second averages and maxima are int.
                    // A total above 2,147,483,647 bytes still fits here, but would overflow an int
                    // column.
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

            // An IDENTITY key with an optional BuildJobId. Duration is a nullable bigint.
            modelBuilder.Entity("Landedex.Entities.BuildJobTest", b =>
                {
                    b.Property<int>("BuildJobTestId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("BuildJobId")
                        .HasMaxLength(128);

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

            // An IDENTITY key and a required BuildId, so every message belongs to a build and is
            // removed with it (cascade, below).
            modelBuilder.Entity("Landedex.Entities.BuildMessage", b =>
                {
                    b.Property<int>("BuildMessageId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("BuildId");

                    b.Property<string>("Category");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("Details");

                    b.Property<string>("Message");

                    b.HasKey("BuildMessageId");

                    b.HasIndex("BuildId");

                    b.ToTable("BuildMessages");
                });

            // Id here is an ordinary required nvarchar(20) column, not the key; BuildPullRequestId
            // is the IDENTITY key. The Id index below is not unique, so the same Id may appear
            // more than once.
            modelBuilder.Entity("Landedex.Entities.BuildPullRequest", b =>
                {
                    b.Property<int>("BuildPullRequestId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<DateTimeOffset>("FirstBuilt");

                    b.Property<string>("Id")
                        .IsRequired()
                        .HasMaxLength(20);

                    b.Property<DateTimeOffset>("LastBuilt");

                    b.Property<int>("ProjectId");

                    b.Property<string>("Title")
                        .HasMaxLength(200);

                    b.HasKey("BuildPullRequestId");

                    b.HasIndex("Id");

                    b.HasIndex("ProjectId");

                    b.ToTable("BuildPullRequests");
                });

            // The same shape as BuildBranches: an IDENTITY key, a required bounded Name, and
            // separate non-unique indexes on Name and ProjectId.
            modelBuilder.Entity("Landedex.Entities.BuildTag", b =>
                {
                    b.Property<int>("BuildTagId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<DateTimeOffset>("FirstBuilt");

                    b.Property<DateTimeOffset>("LastBuilt");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.Property<int>("ProjectId");

                    b.HasKey("BuildTagId");

                    b.HasIndex("Name");

                    b.HasIndex("ProjectId");

                    b.ToTable("BuildTags");
                });

            // AccountId is int?, so an image row may belong to no account. The relationship to
            // Accounts declared below is optional.
            modelBuilder.Entity("Landedex.Entities.BuildWorkerImage", b =>
                {
                    b.Property<int>("BuildWorkerImageId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int?>("AccountId");

                    b.Property<string>("BuildCloudName");

                    // Created is nullable here, unlike most tables in this model, where Created is
                    // a required DateTimeOffset.
                    b.Property<DateTimeOffset?>("Created");

                    b.Property<int>("DisplayOrder");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .HasMaxLength(50);

                    b.Property<string>("OsType");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("BuildWorkerImageId");

                    b.HasIndex("AccountId");

                    b.ToTable("BuildWorkerImages");
                });

            // A deployment requires an environment. Its JobId (a link to BuildJobs) and ProjectId
            // are optional and may be NULL.
            modelBuilder.Entity("Landedex.Entities.Deployment", b =>
                {
                    b.Property<int>("DeploymentId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<DateTimeOffset>("Created");

                    b.Property<int>("DeploymentEnvironmentId");

                    b.Property<DateTimeOffset?>("Finished");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("JobId")
                        .HasMaxLength(128);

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

            // Environments belong to an account. The other tables that depend on them are
            // DeploymentEnvironmentAccessRights, DeploymentEnvironmentProjects,
            // DeploymentEnvironmentSettings, DeploymentEnvironmentTags and Deployments, all of
            // which cascade from it.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironment", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("AccountId");

                    b.Property<DateTimeOffset>("Created");

                    // Bounded and indexed but not unique, so the index speeds lookups by key
                    // without stopping duplicates.
                    b.Property<string>("EnvironmentAccessKey")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .HasMaxLength(100);

                    b.Property<int>("ProjectsMode");

                    b.Property<string>("Provider");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("DeploymentEnvironmentId");

                    b.HasIndex("EnvironmentAccessKey");

                    b.HasIndex("IsDeleted");

                    // Environment names are unique per account when not NULL, the same rule as for
                    // storages, caches and clouds.
                    b.HasIndex("AccountId", "Name")
                        .IsUnique()
                        .HasFilter("[Name] IS NOT NULL");

                    b.ToTable("DeploymentEnvironments");
                });

            // The key (DeploymentEnvironmentId, RoleId, RightName) stores each named right once
            // per environment and role, and Allowed holds its setting. Saving the same right twice
            // for one role inserts a duplicate key and fails.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentAccessRight", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId");

                    b.Property<int>("RoleId");

                    b.Property<string>("RightName")
                        .HasMaxLength(30);

                    b.Property<bool>("Allowed");

                    // DeploymentEnvironmentId leads the key, so lookups by environment use it
                    // directly. The RoleId index below covers lookups by role.
                    b.HasKey("DeploymentEnvironmentId", "RoleId", "RightName");

                    b.HasIndex("RoleId");

                    b.ToTable("DeploymentEnvironmentAccessRights");
                });

            // A pure link table between environments and projects. The composite key blocks
            // duplicate pairs, and the ProjectId index covers lookups from the project side.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentProject", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId");

                    b.Property<int>("ProjectId");

                    b.HasKey("DeploymentEnvironmentId", "ProjectId");

                    b.HasIndex("ProjectId");

                    b.ToTable("DeploymentEnvironmentProjects");
                });

            // Settings JSON for an environment, one-to-one under the environment's own id.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentSettings", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId");

                    b.Property<string>("SettingsJson");

                    b.HasKey("DeploymentEnvironmentId");

                    b.ToTable("DeploymentEnvironmentSettings");
                });

            // Tags are separate rows keyed by IDENTITY. Name is indexed, not unique, so one
            // environment may carry the same tag name twice.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentTag", b =>
                {
                    b.Property<int>("DeploymentEnvironmentTagId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("DeploymentEnvironmentId");

                    b.Property<string>("Name")
                        .HasMaxLength(30);

                    b.HasKey("DeploymentEnvironmentTagId");

                    b.HasIndex("DeploymentEnvironmentId");

                    b.HasIndex("Name");

                    b.ToTable("DeploymentEnvironmentTags");
                });

            // Keyed by JobId, which is also a foreign key into Jobs, so each Jobs row serves as at
            // most one deployment job. DeploymentId groups the jobs of one deployment.
            modelBuilder.Entity("Landedex.Entities.DeploymentJob", b =>
                {
                    b.Property<string>("JobId")
                        .HasMaxLength(128);

                    b.Property<int>("DeploymentId");

                    b.HasKey("JobId");

                    b.HasIndex("DeploymentId");

                    b.ToTable("DeploymentJobs");
                });

            // An IDENTITY key and a required DeploymentId; messages go with their deployment.
            modelBuilder.Entity("Landedex.Entities.DeploymentMessage", b =>
                {
                    b.Property<int>("DeploymentMessageId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Category");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<int>("DeploymentId");

                    b.Property<string>("Details");

                    b.Property<string>("Message");

                    b.HasKey("DeploymentMessageId");

                    b.HasIndex("DeploymentId");

                    b.ToTable("DeploymentMessages");
                });

            // Settings JSON for a deployment, one-to-one under the deployment's id.
            modelBuilder.Entity("Landedex.Entities.DeploymentSettings", b =>
                {
                    b.Property<int>("DeploymentId");

                    b.Property<string>("SettingsJson");

                    b.HasKey("DeploymentId");

                    b.ToTable("DeploymentSettings");
                });

            // The key is the pair (PartitionKey, RowKey). Rows with the same PartitionKey are told
            // apart by RowKey, and a repeated pair is rejected. No foreign keys reference this
            // table.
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

            // Keyed by Domain alone, so each domain appears once along with its two flags.
            modelBuilder.Entity("Landedex.Entities.FreeEmail", b =>
                {
                    b.Property<string>("Domain")
                        .HasMaxLength(100);

                    b.Property<bool>("Disposable");

                    b.Property<bool>("Sha1");

                    b.HasKey("Domain");

                    b.ToTable("FreeEmails");
                });

            // Installations belong to an account. InstallationId and TargetName are indexed but
            // not unique, so the same installation id may appear on more than one row.
            modelBuilder.Entity("Landedex.Entities.GitHubAppInstallation", b =>
                {
                    b.Property<int>("GitHubAppInstallationId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("AccountId");

                    b.Property<string>("AvatarUrl");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<int>("InstallationId");

                    b.Property<int>("TargetId");

                    b.Property<string>("TargetName")
                        .HasMaxLength(100);

                    b.Property<string>("TargetType");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("GitHubAppInstallationId");

                    b.HasIndex("AccountId");

                    b.HasIndex("InstallationId");

                    b.HasIndex("TargetName");

                    b.ToTable("GitHubAppInstallations");
                });

            // Keyed by AccountId with no generation, so an account has at most one purchase row,
            // which is removed with the account.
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

            // Teams belong to an account and carry a required RoleId. TeamId is indexed, not
            // unique.
            modelBuilder.Entity("Landedex.Entities.GitHubTeam", b =>
                {
                    b.Property<int>("GitHubTeamId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("AccountId");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<int>("RoleId");

                    b.Property<int>("TeamId");

                    b.Property<string>("TeamName");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("GitHubTeamId");

                    b.HasIndex("AccountId");

                    b.HasIndex("RoleId");

                    b.HasIndex("TeamId");

                    b.ToTable("GitHubTeams");
                });

            // Jobs is the base row that BuildJobs and DeploymentJobs extend through the same
            // JobId. It holds no foreign keys of its own.
            modelBuilder.Entity("Landedex.Entities.Job", b =>
                {
                    b.Property<string>("JobId")
                        .HasMaxLength(128);

                    b.Property<bool>("AllowCancellation");

                    b.Property<string>("ConfigFileName");

                    b.Property<string>("ConsoleFileName");

                    b.Property<DateTimeOffset>("Created");

                    // DependsOnGroupNames is a single unbounded string column, so the database
                    // does not relate it to any group rows.
                    b.Property<string>("DependsOnGroupNames");

                    b.Property<bool>("DetailsInCloudStorage");

                    b.Property<DateTimeOffset?>("Finished");

                    b.Property<string>("GroupName")
                        .HasMaxLength(128);

                    b.Property<string>("LogFileName");

                    b.Property<int?>("MessagesError");

                    b.Property<int?>("MessagesTotal");

                    b.Property<string>("Name");

                    b.Property<DateTimeOffset?>("Started");

                    // Status is nvarchar(20); longer values fail on write. Build and Deployment
                    // statuses carry the same limit.
                    b.Property<string>("Status")
                        .HasMaxLength(20);

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("JobId");

                    b.ToTable("Jobs");
                });

            // JobId is an optional string link to Jobs, so messages may be stored with a NULL job
            // id.
            modelBuilder.Entity("Landedex.Entities.JobMessage", b =>
                {
                    b.Property<int>("JobMessageId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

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

            // CreatedDate is a DateTime, so it maps to datetime2 and stores no UTC offset, unlike
            // the DateTimeOffset columns used elsewhere. The table has no relationships.
            modelBuilder.Entity("Landedex.Entities.Newsletter", b =>
                {
                    b.Property<int>("NewsletterId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Body");

                    b.Property<DateTime>("CreatedDate");

                    b.Property<string>("Subject");

                    b.HasKey("NewsletterId");

                    b.ToTable("Newsletters");
                });

            // A feed belongs to an account and may also point at a project; ProjectId is int? and
            // optional.
            modelBuilder.Entity("Landedex.Entities.NuGetFeed", b =>
                {
                    b.Property<int>("NuGetFeedId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("AccountId");

                    b.Property<string>("ApiKey");

                    b.Property<DateTimeOffset>("Created");

                    // Bounded so that it can carry the filtered unique index below: a non-null
                    // FeedId names exactly one feed, while feeds without one are left out.
                    b.Property<string>("FeedId")
                        .HasMaxLength(200);

                    b.Property<string>("Name");

                    b.Property<int?>("ProjectId");

                    b.Property<bool>("PublishingEnabled");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("NuGetFeedId");

                    b.HasIndex("AccountId");

                    b.HasIndex("FeedId")
                        .IsUnique()
                        .HasFilter("[FeedId] IS NOT NULL");

                    b.HasIndex("ProjectId");

                    b.ToTable("NuGetFeeds");
                });

            // A link table between feeds and packages. The key blocks duplicate pairs, and the
            // NuGetPackageId index serves lookups from the package side.
            modelBuilder.Entity("Landedex.Entities.NuGetFeedPackage", b =>
                {
                    b.Property<int>("NuGetFeedId");

                    b.Property<int>("NuGetPackageId");

                    b.HasKey("NuGetFeedId", "NuGetPackageId");

                    b.HasIndex("NuGetPackageId");

                    b.ToTable("NuGetFeedPackages");
                });

            // Packages use an IDENTITY key. They may point at an artifact and an artifact storage
            // through optional int? foreign keys.
            modelBuilder.Entity("Landedex.Entities.NuGetPackage", b =>
                {
                    b.Property<int>("NuGetPackageId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int?>("ArtifactId");

                    b.Property<int?>("ArtifactStorageId");

                    b.Property<string>("Authors");

                    b.Property<string>("Copyright");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("Dependencies");

                    b.Property<string>("Description");

                    b.Property<int>("DownloadCount");

                    b.Property<string>("IconUrl");

                    // Id is a required nvarchar(200) column but not the key. Neither it nor
                    // Version is unique, so the same Id and Version can be stored more than once.
                    b.Property<string>("Id")
                        .IsRequired()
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

                    b.Property<string>("Tags");

                    b.Property<string>("Title");

                    b.Property<DateTimeOffset?>("Updated");

                    b.Property<string>("Version")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.Property<int>("VersionDownloadCount");

                    // VersionNumber is a non-null long (bigint), stored alongside the Version
                    // string.
                    b.Property<long>("VersionNumber");

                    b.Property<string>("VersionSpecial");

                    b.HasKey("NuGetPackageId");

                    b.HasIndex("ArtifactId");

                    b.HasIndex("ArtifactStorageId");

                    // A six-column non-unique index. Column order matters: a query filtering on
                    // Id, or on Id and Version, can seek into it, but one filtering only on
                    // IsLatestVersion cannot.
                    b.HasIndex("Id", "Version", "VersionNumber", "IsPrerelease", "IsAbsoluteLatestVersion", "IsLatestVersion");

                    b.ToTable("NuGetPackages");
                });

            // Plans are keyed by a caller-supplied string PlanId, not IDENTITY. Accounts reference
            // them through their own PlanId column.
            modelBuilder.Entity("Landedex.Entities.Plan", b =>
                {
                    b.Property<string>("PlanId")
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

                    b.Property<string>("Name");

                    b.Property<int>("OrgsNumber");

                    // No precision is configured, so the SQL Server provider falls back to its
                    // default decimal(18,2), and digits beyond two decimal places are not kept.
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

            // Both key columns are foreign keys into Plans, so each row links a plan to one plan
            // it can move to. The pair cannot repeat, and SortOrder orders the choices.
            modelBuilder.Entity("Landedex.Entities.PlanUpgrade", b =>
                {
                    b.Property<string>("PlanId")
                        .HasMaxLength(128);

                    b.Property<string>("UpgradePlanId")
                        .HasMaxLength(128);

                    b.Property<int>("SortOrder");

                    b.HasKey("PlanId", "UpgradePlanId");

                    b.HasIndex("UpgradePlanId");

                    b.ToTable("PlanUpgrades");
                });

            // Projects use an IDENTITY key and belong to an account. CurrentBuildId points back
            // into Builds, forming a reference cycle with Builds.ProjectId.
            modelBuilder.Entity("Landedex.Entities.Project", b =>
                {
                    b.Property<int>("ProjectId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("AccountId");

                    b.Property<bool>("AlwaysBuildClosedPullRequests");

                    b.Property<int?>("BuildPriority");

                    b.Property<int?>("BuildTimeout");

                    b.Property<string>("CommitStatusContextName");

                    b.Property<DateTimeOffset>("Created");

                    // Optional link to the Builds table; NULL when no build is recorded as
                    // current.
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
                        .HasMaxLength(100);

                    // NextBuildNumber is a plain int column. The database assigns it nothing:
                    // every change to it comes from the application.
                    b.Property<int>("NextBuildNumber");

                    b.Property<string>("RepositoryAuthentication");

                    b.Property<string>("RepositoryBranch");

                    // The longest bound in this table, nvarchar(300). RepositoryName is indexed,
                    // and longer values fail on write.
                    b.Property<string>("RepositoryName")
                        .HasMaxLength(300);

                    b.Property<string>("RepositoryPassword");

                    b.Property<string>("RepositoryScm")
                        .HasMaxLength(30);

                    b.Property<string>("RepositoryType")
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

                    // Slugs are unique within one account when set. Two accounts may both have a
                    // project with slug "api", and projects with a NULL slug are not checked.
                    b.HasIndex("AccountId", "Slug")
                        .IsUnique()
                        .HasFilter("[Slug] IS NOT NULL");

                    b.ToTable("Projects");
                });

            // The same keyed-by-right shape as environment access rights: one row per (ProjectId,
            // RoleId, RightName), with a RoleId index for lookups by role.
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

            // Keyed by ProjectId with no generation, so a project has at most one deploy key pair,
            // and the pair is removed with the project.
            modelBuilder.Entity("Landedex.Entities.ProjectDeployKey", b =>
                {
                    b.Property<int>("ProjectId");

                    b.Property<string>("PrivateKey");

                    b.Property<string>("PublicKey");

                    b.HasKey("ProjectId");

                    b.ToTable("ProjectDeployKeys");
                });

            // A one-to-one policy keyed by ProjectId. It has DisableRetentionPolicy, which the
            // account-level policy does not have.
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

            // Tags for a project, each with an IDENTITY key. Name is indexed but not unique.
            modelBuilder.Entity("Landedex.Entities.ProjectTag", b =>
                {
                    b.Property<int>("ProjectTagId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Name")
                        .HasMaxLength(30);

                    b.Property<int>("ProjectId");

                    b.HasKey("ProjectTagId");

                    b.HasIndex("Name");

                    b.HasIndex("ProjectId");

                    b.ToTable("ProjectTags");
                });

            // Keyed by a caller-supplied string MessageId. QueueName is required but not indexed,
            // so selecting by queue scans the table.
            modelBuilder.Entity("Landedex.Entities.QueueMessage", b =>
                {
                    b.Property<string>("MessageId")
                        .HasMaxLength(36);

                    b.Property<string>("Body");

                    b.Property<string>("Properties");

                    b.Property<string>("QueueName")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<DateTimeOffset>("ScheduledEnqueue");

                    b.HasKey("MessageId");

                    b.ToTable("QueueMessages");
                });

            // Role names are unique per account. Name is required, so the unique index needs no
            // NULL filter, and a second role with the same name in one account fails.
            modelBuilder.Entity("Landedex.Entities.Role", b =>
                {
                    b.Property<int>("RoleId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("AccountId");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<bool>("IsSystem");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("PermissionsJson");

                    b.Property<DateTimeOffset?>("Updated");

                    b.HasKey("RoleId");

                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("Roles");
                });

            // Schedules are unique by (AccountId, Name). The required Name makes the rule apply to
            // every row.
            modelBuilder.Entity("Landedex.Entities.Schedule", b =>
                {
                    b.Property<int>("ScheduleId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("AccountId");

                    b.Property<string>("CorrelationId");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("CrontabExpression");

                    b.Property<bool>("IsActive");

                    b.Property<DateTimeOffset?>("LastRun");

                    b.Property<string>("Name")
                        .IsRequired()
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

            // A standalone table with an IDENTITY key and no relationships.
            modelBuilder.Entity("Landedex.Entities.ServerActivation", b =>
                {
                    b.Property<int>("ServerActivationId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("ClientIP");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("OperatingSystem");

                    b.HasKey("ServerActivationId");

                    b.ToTable("ServerActivations");
                });

            // Like FreeEmails but with the domain as its only column; adding an existing domain
            // fails on the key.
            modelBuilder.Entity("Landedex.Entities.SpamEmail", b =>
                {
                    b.Property<string>("Domain")
                        .HasMaxLength(100);

                    b.HasKey("Domain");

                    b.ToTable("SpamEmails");
                });

            // The composite key lets one Name hold a separate Value for each Type. A second row
            // with the same (Name, Type) pair is rejected.
            modelBuilder.Entity("Landedex.Entities.SystemSetting", b =>
                {
                    b.Property<string>("Name")
                        .HasMaxLength(128);

                    b.Property<string>("Type")
                        .HasMaxLength(128);

                    b.Property<string>("Value");

                    b.HasKey("Name", "Type");

                    b.ToTable("SystemSettings");
                });

            // Users use an IDENTITY key. Most identity columns (Email, tokens, usernames) are
            // bounded, so they can carry unique indexes.
            modelBuilder.Entity("Landedex.Entities.User", b =>
                {
                    b.Property<int>("UserId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("ApiToken")
                        .HasMaxLength(200);

                    b.Property<DateTimeOffset?>("ApiTokenGenerated");

                    b.Property<string>("BitBucketUsername")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset>("Created");

                    // Required nvarchar(256) with an unfiltered unique index below, so no two
                    // users share an email.
                    b.Property<string>("Email")
                        .IsRequired()
                        .HasMaxLength(256);

                    b.Property<string>("EmailVerificationToken")
                        .HasMaxLength(50);

                    // A DateTime? maps to nullable datetime2, without an offset, as does
                    // ResetPasswordTokenIssued.
                    b.Property<DateTime?>("EmailVerificationTokenIssued");

                    b.Property<string>("FailedBuildNotification");

                    b.Property<string>("FailedDeploymentNotification");

                    // Required but unbounded, so the column is nvarchar(max) NOT NULL and cannot
                    // be indexed.
                    b.Property<string>("FullName")
                        .IsRequired();

                    b.Property<string>("GitHubEnterpriseUsername")
                        .HasMaxLength(100);

                    b.Property<string>("GitHubUsername")
                        .HasMaxLength(100);

                    b.Property<string>("GitLabUserId")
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
                        .HasMaxLength(200);

                    b.HasKey("UserId");

                    // The filtered unique indexes below all follow one rule: a non-null value may
                    // belong to only one user, and any number of users may leave the column NULL.
                    b.HasIndex("ApiToken")
                        .IsUnique()
                        .HasFilter("[ApiToken] IS NOT NULL");

                    b.HasIndex("BitBucketUsername")
                        .IsUnique()
                        .HasFilter("[BitBucketUsername] IS NOT NULL");

                    // Email is NOT NULL, so its unique index has no filter and applies to every
                    // row.
                    b.HasIndex("Email")
                        .IsUnique();

                    b.HasIndex("EmailVerificationToken")
                        .IsUnique()
                        .HasFilter("[EmailVerificationToken] IS NOT NULL");

                    b.HasIndex("GitHubEnterpriseUsername")
                        .IsUnique()
                        .HasFilter("[GitHubEnterpriseUsername] IS NOT NULL");

                    b.HasIndex("GitHubUsername")
                        .IsUnique()
                        .HasFilter("[GitHubUsername] IS NOT NULL");

                    b.HasIndex("GitLabUserId")
                        .IsUnique()
                        .HasFilter("[GitLabUserId] IS NOT NULL");

                    b.HasIndex("StashUsername")
                        .IsUnique()
                        .HasFilter("[StashUsername] IS NOT NULL");

                    b.HasIndex("VsoUsername")
                        .IsUnique()
                        .HasFilter("[VsoUsername] IS NOT NULL");

                    b.ToTable("Users");
                });

            // Invitations are keyed by a caller-supplied nvarchar(30) id. Each one names an
            // account and a role to grant.
            modelBuilder.Entity("Landedex.Entities.UserInvitation", b =>
                {
                    b.Property<string>("UserInvitationId")
                        .HasMaxLength(30);

                    b.Property<int>("AccountId");

                    b.Property<DateTimeOffset>("Created");

                    b.Property<string>("Email");

                    b.Property<int>("RoleId");

                    b.HasKey("UserInvitationId");

                    b.HasIndex("AccountId");

                    b.HasIndex("RoleId");

                    b.ToTable("UserInvitations");
                });

            // From here the entities are visited again to add their foreign keys. Calling Entity
            // with a name already used above extends that entity instead of creating a new one, so
            // the columns referenced here must match those declared earlier.
            modelBuilder.Entity("Landedex.Entities.Account", b =>
                {
                    // WithOne() with no argument sets up a one-to-one with no navigation on the
                    // image side. The explicit dependent type in HasForeignKey puts the key column
                    // on Accounts. No OnDelete is recorded, so this optional link keeps EF Core's
                    // default: the database takes no action, and EF Core nulls the key only on
                    // tracked accounts when an image is deleted.
                    b.HasOne("Landedex.Entities.BuildWorkerImage", "DefaultBuildWorkerImage")
                        .WithOne()
                        .HasForeignKey("Landedex.Entities.Account", "DefaultBuildWorkerImageId");

                    // Optional many-to-one into Plans with no navigation back. With the default
                    // delete behaviour, deleting a plan still referenced by accounts fails at the
                    // database unless EF Core has those accounts loaded and clears their PlanId
                    // first.
                    b.HasOne("Landedex.Entities.Plan", "Plan")
                        .WithMany()
                        .HasForeignKey("PlanId");
                });

            modelBuilder.Entity("Landedex.Entities.AccountQueuedJob", b =>
                {
                    // Deleting an account removes its queued jobs automatically through the
                    // database cascade.
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("QueuedJobs")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Restrict: deleting a build that still has queued jobs fails until those rows
                    // are removed.
                    b.HasOne("Landedex.Entities.Build", "Build")
                        .WithMany()
                        .HasForeignKey("BuildId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // JobId is both the primary key and the foreign key, so a queued row can only
                    // name a build job that already exists.
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany()
                        .HasForeignKey("JobId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Projects already cascade from Accounts, and AccountQueuedJobs cascades from
                    // Accounts too. A cascade here would give SQL Server a second cascade path
                    // from Accounts, and SQL Server refuses to create such a constraint.
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.AccountRetentionPolicy", b =>
                {
                    // One-to-one from the dependent side: the policy's AccountId is both key and
                    // foreign key, and the policy is removed with its account.
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithOne("AccountRetentionPolicy")
                        .HasForeignKey("Landedex.Entities.AccountRetentionPolicy", "AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.AccountUser", b =>
                {
                    // Deleting an account removes all its memberships. The Users navigation on
                    // Account is the collection of these link rows, not of User entities.
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("Users")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Optional link with the default delete behaviour: deleting a team that still
                    // has members fails at the database unless EF Core has nulled GitHubTeamId on
                    // the tracked rows.
                    b.HasOne("Landedex.Entities.GitHubTeam", "GitHubTeam")
                        .WithMany("Members")
                        .HasForeignKey("GitHubTeamId");

                    // Restrict: a role cannot be deleted while memberships use it. Roles also
                    // cascade from Accounts, so a cascade here would form a second path from
                    // Accounts.
                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany("Members")
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Users do not cascade from Accounts, so deleting a user can cascade to its
                    // memberships without a second path.
                    b.HasOne("Landedex.Entities.User", "User")
                        .WithMany("Accounts")
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Artifact", b =>
                {
                    // Optional with the default behaviour: deleting a build job that still has
                    // artifacts needs those rows handled first.
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany("Artifacts")
                        .HasForeignKey("BuildJobId");
                });

            modelBuilder.Entity("Landedex.Entities.ArtifactStorage", b =>
                {
                    // Storages go with their account. WithMany() has no argument, so Account has
                    // no navigation listing its storages.
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.ArtifactStorageSettings", b =>
                {
                    // The settings row shares the storage's key and is removed when the storage is
                    // deleted.
                    b.HasOne("Landedex.Entities.ArtifactStorage", "ArtifactStorage")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.ArtifactStorageSettings", "ArtifactStorageId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Build", b =>
                {
                    // The branch, pull-request and tag links are optional and carry no cascade.
                    // Removing one of those rows while builds still reference it fails at the
                    // database unless EF Core nulls the tracked builds' foreign key first.
                    b.HasOne("Landedex.Entities.BuildBranch", "BuildBranch")
                        .WithMany()
                        .HasForeignKey("BuildBranchId");

                    b.HasOne("Landedex.Entities.BuildPullRequest", "BuildPullRequest")
                        .WithMany()
                        .HasForeignKey("BuildPullRequestId");

                    b.HasOne("Landedex.Entities.BuildTag", "BuildTag")
                        .WithMany()
                        .HasForeignKey("BuildTagId");

                    // Deleting a project removes its builds, and through the BuildJobs cascade
                    // below, their build jobs.
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("Builds")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildBranch", b =>
                {
                    // Branch rows go with their project, the same as pull requests and tags below.
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildCache", b =>
                {
                    // Caches go with their account; the settings row then follows through its own
                    // cascade.
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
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
                    // Clouds go with their account. Each cloud's settings and groups follow
                    // through their own cascades.
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudGroup", b =>
                {
                    // Deleting a cloud removes its groups. The Groups collection on BuildCloud is
                    // the navigation for them.
                    b.HasOne("Landedex.Entities.BuildCloud", "BuildCloud")
                        .WithMany("Groups")
                        .HasForeignKey("BuildCloudId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildCloudJob", b =>
                {
                    // The only cascade on this table. Deleting an account removes its cloud-job
                    // rows, while every other required link below is Restrict.
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("RunningJobs")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // The storage, cache and image links are optional with the default delete
                    // behaviour. A referenced storage, cache or image cannot be removed at the
                    // database while cloud jobs still point at it.
                    b.HasOne("Landedex.Entities.ArtifactStorage", "ArtifactStorage")
                        .WithMany()
                        .HasForeignKey("ArtifactStorageId");

                    b.HasOne("Landedex.Entities.BuildCache", "BuildCache")
                        .WithMany()
                        .HasForeignKey("BuildCacheId");

                    // Restrict: a cloud that still has running job rows cannot be deleted.
                    // BuildClouds also cascade from Accounts, so a cascade here would give a
                    // second path.
                    b.HasOne("Landedex.Entities.BuildCloud", "BuildCloud")
                        .WithMany("BuildJobs")
                        .HasForeignKey("BuildCloudId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Restrict on the build, build job and project links. All three tables descend
                    // by cascade from Accounts, which already cascades to this table.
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
                    // One-to-one settings for a cloud, removed when the cloud is deleted.
                    b.HasOne("Landedex.Entities.BuildCloud", "BuildCloud")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.BuildCloudSettings", "BuildCloudId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildConfiguration", b =>
                {
                    // Each project's configuration shares the project's key and is deleted with
                    // the project.
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithOne("Configuration")
                        .HasForeignKey("Landedex.Entities.BuildConfiguration", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildJob", b =>
                {
                    // A build job is removed when its build is deleted. Builds and Jobs are
                    // separate parents, so the two cascades into BuildJobs do not form a double
                    // path.
                    b.HasOne("Landedex.Entities.Build", "Build")
                        .WithMany("Jobs")
                        .HasForeignKey("BuildId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Optional image link with the default behaviour; an image still used by build
                    // jobs cannot be deleted at the database.
                    b.HasOne("Landedex.Entities.BuildWorkerImage", "BuildWorkerImage")
                        .WithMany()
                        .HasForeignKey("BuildWorkerImageId");

                    // JobId is the primary key and a cascading foreign key into Jobs, so deleting
                    // a Jobs row also deletes the build job built on it.
                    b.HasOne("Landedex.Entities.Job", "Job")
                        .WithMany()
                        .HasForeignKey("JobId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobCompilationMessage", b =>
                {
                    // Optional link with no cascade: deleting a build job that still has
                    // compilation messages needs them cleared or removed first.
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany("CompilationMessages")
                        .HasForeignKey("BuildJobId");
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobPerformanceCounter", b =>
                {
                    // One-to-one counters keyed by JobId. They are removed when the build job is
                    // removed.
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithOne("PerformanceCounters")
                        .HasForeignKey("Landedex.Entities.BuildJobPerformanceCounter", "JobId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildJobTest", b =>
                {
                    // Tests follow the same optional, non-cascading pattern as compilation
                    // messages.
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany("Tests")
                        .HasForeignKey("BuildJobId");
                });

            modelBuilder.Entity("Landedex.Entities.BuildMessage", b =>
                {
                    // Build messages cascade with their build, and so with their project and
                    // account.
                    b.HasOne("Landedex.Entities.Build", "Build")
                        .WithMany("Messages")
                        .HasForeignKey("BuildId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.BuildPullRequest", b =>
                {
                    // Pull-request rows go with their project, like branch and tag rows.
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
                    // Optional account link for images, with the default delete behaviour.
                    // Deleting an account that still has images needs those images handled first.
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId");
                });

            modelBuilder.Entity("Landedex.Entities.Deployment", b =>
                {
                    // Deployments go with their environment. DeploymentEnvironments in turn
                    // cascade from Accounts.
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithMany("Deployments")
                        .HasForeignKey("DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // The link to the build job and the project link below are optional with the
                    // default behaviour, so neither the build job nor the project cascades into
                    // deployments.
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany("Deployments")
                        .HasForeignKey("JobId");

                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId");
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironment", b =>
                {
                    // Environments go with their account, and their access rights, project links,
                    // settings, tags and deployments follow through the cascades below.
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

                    // Restrict on the role: Roles and DeploymentEnvironments both cascade from
                    // Accounts, so a cascade here would give a second path into this table.
                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentProject", b =>
                {
                    // Deleting an environment removes its project links.
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithMany("Projects")
                        .HasForeignKey("DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Restrict: a project linked to environments cannot be deleted until the links
                    // are gone. Projects and environments both cascade from Accounts.
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("Environments")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentSettings", b =>
                {
                    // One-to-one settings for an environment, deleted with it.
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.DeploymentEnvironmentSettings", "DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentTag", b =>
                {
                    // Tags are removed with their environment.
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithMany("Tags")
                        .HasForeignKey("DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentJob", b =>
                {
                    // Deployment jobs go with their deployment, and also with their Jobs row
                    // through the JobId cascade below. Deployments and Jobs are unrelated parents,
                    // so the two cascades do not conflict.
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
                    // Deployment messages are removed with the deployment.
                    b.HasOne("Landedex.Entities.Deployment", "Deployment")
                        .WithMany("Messages")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.DeploymentSettings", b =>
                {
                    // One-to-one settings for a deployment, deleted with it.
                    b.HasOne("Landedex.Entities.Deployment", "Deployment")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.DeploymentSettings", "DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.GitHubAppInstallation", b =>
                {
                    // Installations are removed with their account.
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("GitHubAppInstallations")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.GitHubMarketplacePurchase", b =>
                {
                    // The purchase shares the account's key and is deleted with it.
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

                    // Restrict: a role in use by a team cannot be deleted. Teams and Roles both
                    // cascade from Accounts.
                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.JobMessage", b =>
                {
                    // Optional link to Jobs with no cascade: deleting a Jobs row that still has
                    // messages needs them handled first.
                    b.HasOne("Landedex.Entities.Job", "Job")
                        .WithMany("Messages")
                        .HasForeignKey("JobId");
                });

            modelBuilder.Entity("Landedex.Entities.NuGetFeed", b =>
                {
                    // Feeds go with their account. The project link below is optional and does not
                    // cascade, so deleting a project does not remove a feed that points at it.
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
                    // Both sides of the feed-package link cascade: deleting either a feed or a
                    // package removes its link rows. NuGetPackages has no cascade from Accounts,
                    // so no second path arises.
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
                    // The artifact and storage links are optional with the default delete
                    // behaviour, so a package does not disappear when its artifact or storage is
                    // deleted.
                    b.HasOne("Landedex.Entities.Artifact", "Artifact")
                        .WithMany("NuGetPackages")
                        .HasForeignKey("ArtifactId");

                    b.HasOne("Landedex.Entities.ArtifactStorage", "ArtifactStorage")
                        .WithMany()
                        .HasForeignKey("ArtifactStorageId");
                });

            modelBuilder.Entity("Landedex.Entities.Plan", b =>
                {
                    // Unlike the one-to-one link from Accounts, many plans may share one default
                    // image through this optional many-to-one.
                    b.HasOne("Landedex.Entities.BuildWorkerImage", "DefaultBuildWorkerImage")
                        .WithMany()
                        .HasForeignKey("DefaultBuildWorkerImageId");
                });

            modelBuilder.Entity("Landedex.Entities.PlanUpgrade", b =>
                {
                    // Deleting a plan removes the rows that list upgrades from it.
                    b.HasOne("Landedex.Entities.Plan", "Plan")
                        .WithMany()
                        .HasForeignKey("PlanId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Restrict: a plan cannot be deleted while another plan lists it as an upgrade
                    // target. Both foreign keys point at Plans, and two cascades from one table
                    // into PlanUpgrades would be refused by SQL Server.
                    b.HasOne("Landedex.Entities.Plan", "UpgradePlan")
                        .WithMany()
                        .HasForeignKey("UpgradePlanId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Project", b =>
                {
                    // Projects go with their account, and their builds, tags, access rights,
                    // deploy key, policy and configuration follow through the cascades above.
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("Projects")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Optional and without a cascade. Builds already cascade from Projects, so a
                    // cascade back from Builds to Projects would form a cycle.
                    b.HasOne("Landedex.Entities.Build", "CurrentBuild")
                        .WithMany()
                        .HasForeignKey("CurrentBuildId");
                });

            modelBuilder.Entity("Landedex.Entities.ProjectAccessRight", b =>
                {
                    // Access rights are removed with their project.
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("AccessRights")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Restrict: a role referenced by project rights cannot be deleted. Projects
                    // and Roles both cascade from Accounts.
                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.ProjectDeployKey", b =>
                {
                    // The deploy key shares the project's key and is removed with the project.
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithOne("RepositoryDeployKey")
                        .HasForeignKey("Landedex.Entities.ProjectDeployKey", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.ProjectRetentionPolicy", b =>
                {
                    // The project-level retention policy is one-to-one and deleted with the
                    // project.
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithOne("ProjectRetentionPolicy")
                        .HasForeignKey("Landedex.Entities.ProjectRetentionPolicy", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.ProjectTag", b =>
                {
                    // Project tags are removed with their project.
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("Tags")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Role", b =>
                {
                    // Roles go with their account. The Restrict links to Roles elsewhere mean
                    // everything using a role in that account is removed through its own cascade
                    // path.
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("Roles")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.Schedule", b =>
                {
                    // Schedules go with their account. WithMany() has no argument, so Account has
                    // no navigation listing them.
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Landedex.Entities.UserInvitation", b =>
                {
                    // Invitations go with their account.
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("UserInvitations")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Restrict: a role named by open invitations cannot be deleted. Roles and
                    // UserInvitations both cascade from Accounts, so a cascade here would form a
                    // second path.
                    b.HasOne("Landedex.Entities.Role", "Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });
        }
    }
}
