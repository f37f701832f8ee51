/*
 * Builds the whole SQLite schema of SQLiteLandedexDatabaseContext as an EF Core model snapshot:
 * every table, column type, key, index and foreign key. EF Core's migration tooling compares the
 * model built here with the one the context currently builds, and the difference becomes the next
 * migration, so this model and the context configuration must describe the same schema. BuildModel
 * works in two passes over entity types named by string. The first pass gives each entity its
 * columns, key, indexes and table name. The second pass reopens the entities by the same names and
 * adds their relationships and delete behaviours.
 */
using System;
using Landedex.DataAccess.SQLite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Landedex.DataAccess.SQLite.Migrations
{
    [DbContext(typeof(SQLiteLandedexDatabaseContext))]
    partial class SQLiteLandedexDatabaseContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// EF Core calls this with an empty ModelBuilder. Everything it adds must match what the
        /// context's own model configuration produces. Otherwise the next comparison reports
        /// tables, columns or indexes as changed when the database is already correct.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Stores the EF Core product version as a model annotation; the rest of the model does
            // not depend on it.
            modelBuilder
                .HasAnnotation("ProductVersion", "3.1.2");

            // Many other tables carry a required AccountId with a cascading foreign key to this
            // table, declared in the second pass. Deleting an account therefore reaches into all
            // of those tables as well, not just this one.
            modelBuilder.Entity("Landedex.Entities.Account", b =>
                {
                    // The database assigns this key on insert. EF treats the CLR default 0 as not
                    // yet set, so callers leave it at 0 and read the assigned value back after
                    // SaveChanges.
                    b.Property<int>("AccountId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Quota data is one TEXT value per account, so SQL cannot index, constrain or
                    // filter on its individual parts.
                    b.Property<string>("AccountQuotas")
                        .HasColumnType("TEXT");

                    // SQLite has no boolean type, so each bool maps to INTEGER and EF writes 0 or
                    // 1. Because bool is not nullable, the column is NOT NULL, and an account
                    // inserted without setting it stores 0.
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

                    // A non-nullable int, so NOT NULL. An inserted account whose property was
                    // never set gets 0, not NULL, and that can't be told apart from an explicit
                    // zero size.
                    b.Property<int>("ArtifactStorageSize")
                        .HasColumnType("INTEGER");

                    b.Property<string>("BillingAddress")
                        .HasColumnType("TEXT");

                    b.Property<string>("BillingCity")
                        .HasColumnType("TEXT");

                    b.Property<string>("BillingCountry")
                        .HasColumnType("TEXT");

                    // COLLATE NOCASE belongs to the column type, so SQLite compares, sorts and
                    // indexes this column ignoring ASCII letter case: 'Smith' equals 'smith' in a
                    // WHERE clause. Only A to Z are folded, so letters outside ASCII still compare
                    // case-sensitively.
                    b.Property<string>("BillingEmail")
                        .HasColumnType("TEXT COLLATE NOCASE");

                    b.Property<string>("BillingState")
                        .HasColumnType("TEXT");

                    b.Property<string>("BillingZip")
                        .HasColumnType("TEXT");

                    // Each source-provider authorization below gets its own nullable TEXT column
                    // on the account row rather than a child table, so adding a provider means
                    // adding a column here and in the context model.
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

                    // The SQLite provider stores DateTimeOffset values as TEXT. This one is
                    // nullable, so a missing date is NULL and not a sentinel value such as
                    // DateTimeOffset.MinValue.
                    b.Property<DateTimeOffset?>("CancellationDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("CompanyName")
                        .HasColumnType("TEXT COLLATE NOCASE");

                    // Non-nullable DateTimeOffset, so the column is NOT NULL. If the property is
                    // never set, the insert writes the text form of default(DateTimeOffset)
                    // instead of failing.
                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    // The column type is fixed to TEXT, so the length 50 never reaches the SQL
                    // type and SQLite does not enforce it. A longer string is stored as it is, and
                    // the limit remains model metadata only.
                    b.Property<string>("CustomerId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    // Nullable foreign key to BuildWorkerImages. The relationship is declared in
                    // the second-pass block for Account, with no inverse collection on the image
                    // side.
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

                    // IsRequired makes this NOT NULL. Together with NOCASE and the unique index on
                    // Name further down, two accounts cannot have names that differ only in ASCII
                    // case, such as 'Build Team' and 'build team'.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(200);

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("PlanEnd")
                        .HasColumnType("TEXT");

                    // Foreign key to Plans.PlanId, whose key has the same TEXT type and 128
                    // length. It is nullable, so an account may exist without any plan.
                    b.Property<string>("PlanId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<DateTimeOffset>("PlanStart")
                        .HasColumnType("TEXT");

                    b.Property<string>("PlanStatus")
                        .HasColumnType("TEXT");

                    // Plain TEXT with no length and no index, so SQL queries that filter on this
                    // column scan the Accounts table.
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

                    // A single generated INTEGER key; every foreign key that points at an account
                    // stores this value.
                    b.HasKey("AccountId");

                    // Unique among non-null values only. The filter makes this a SQLite partial
                    // index that leaves NULL rows out, so any number of accounts can lack a
                    // CustomerId, while a second account with the same non-null value is rejected.
                    // The column has no NOCASE, so 'ab' and 'AB' count as different.
                    b.HasIndex("CustomerId")
                        .IsUnique()
                        .HasFilter("CustomerId IS NOT NULL");

                    // EF's convention indexes foreign key columns. This index backs the
                    // DefaultBuildWorkerImage relationship and lets lookups by image id avoid
                    // scanning Accounts.
                    b.HasIndex("DefaultBuildWorkerImageId");

                    b.HasIndex("EnterpriseLicenseId")
                        .IsUnique()
                        .HasFilter("EnterpriseLicenseId IS NOT NULL");

                    // No filter is needed because Name is required, so every account row takes
                    // part in this unique index.
                    b.HasIndex("Name")
                        .IsUnique();

                    // Not unique, because many accounts may reference the same plan.
                    b.HasIndex("PlanId");

                    // Same partial-unique pattern as CustomerId: NULL webhook ids are left out of
                    // the index, and duplicate non-null ids are refused.
                    b.HasIndex("WebhookId")
                        .IsUnique()
                        .HasFilter("WebhookId IS NOT NULL");

                    // Every entity in this method sets its table name explicitly with ToTable, so
                    // the SQL table name does not depend on the entity or DbSet name.
                    b.ToTable("Accounts");
                });

            // JobId is this table's key and also a required foreign key to BuildJobs (see the
            // second pass), so at most one queue row can exist per build job at any time.
            modelBuilder.Entity("Landedex.Entities.AccountQueuedJob", b =>
                {
                    // String key with no value generation. The caller must set JobId before
                    // inserting, and inserting a JobId that is already queued fails the
                    // primary-key constraint.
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

                    // Nullable int, so NULL (no value stored) and 0 stay distinct, unlike the NOT
                    // NULL integer columns of this table.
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

                    // Both per-group and per-project limits are nullable, so code that reads them
                    // must handle NULL separately from a limit of 0.
                    b.Property<int?>("MaxJobsPerGroup")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("MaxJobsPerProject")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.HasKey("JobId");

                    // AccountId, BuildId and ProjectId each get their own index because none of
                    // them is the leading column of the key. Each index backs the foreign key
                    // declared for that column.
                    b.HasIndex("AccountId");

                    b.HasIndex("BuildId");

                    b.HasIndex("ProjectId");

                    b.ToTable("AccountQueuedJobs");
                });

            // Keyed by AccountId alone, and that key is also the foreign key to Accounts. Each
            // account therefore has at most one retention policy row, and the row is removed when
            // the account is deleted.
            modelBuilder.Entity("Landedex.Entities.AccountRetentionPolicy", b =>
                {
                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    // The build threshold is a NOT NULL int (0 when the caller leaves it unset).
                    // The package threshold below is nullable, so readers must handle NULL there
                    // but not here.
                    b.Property<int>("DeleteBuildsOlderThanDays")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("DeleteNuGetPackagesOlderThanDays")
                        .HasColumnType("INTEGER");

                    // Exception lists are stored as single TEXT values, so SQL cannot match
                    // individual entries without parsing the text.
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

            // Join table between accounts and users that also carries per-membership settings. The
            // composite key lets a user belong to a given account only once and to any number of
            // accounts overall.
            modelBuilder.Entity("Landedex.Entities.AccountUser", b =>
                {
                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UserId")
                        .HasColumnType("INTEGER");

                    // Capped at 200 in the model, but with the type fixed to TEXT that cap is not
                    // enforced by SQLite.
                    b.Property<string>("ApiToken")
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<DateTimeOffset?>("ApiTokenGenerated")
                        .HasColumnType("TEXT");

                    b.Property<string>("FailedBuildNotification")
                        .HasColumnType("TEXT");

                    b.Property<string>("FailedDeploymentNotification")
                        .HasColumnType("TEXT");

                    // Nullable link to GitHubTeams. A membership with no team stores NULL, and the
                    // relationship in the second pass is optional.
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

                    // RoleId is NOT NULL, so every membership must name a role. The second-pass
                    // relationship makes that role undeletable while the membership exists.
                    b.Property<int>("RoleId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SuccessfulBuildNotification")
                        .HasColumnType("TEXT");

                    b.Property<string>("SuccessfulDeploymentNotification")
                        .HasColumnType("TEXT");

                    // Key column order matters. The primary-key index starts with AccountId, so it
                    // serves 'all users of an account' lookups, while 'all accounts of a user'
                    // needs the separate UserId index below.
                    b.HasKey("AccountId", "UserId");

                    // Membership tokens are unique within this table only. Users.ApiToken has its
                    // own unique index, and nothing in the schema stops the same string from
                    // appearing in both tables.
                    b.HasIndex("ApiToken")
                        .IsUnique()
                        .HasFilter("ApiToken IS NOT NULL");

                    b.HasIndex("GitHubTeamId");

                    b.HasIndex("RoleId");

                    // Needed because UserId is the second column of the composite key, and SQLite
                    // cannot use that key's index for lookups by UserId alone.
                    b.HasIndex("UserId");

                    b.ToTable("AccountUsers");
                });

            // Artifacts are linked to build jobs through an optional BuildJobId. The link does not
            // cascade, so deleting a build job does not remove its artifacts in the database.
            modelBuilder.Entity("Landedex.Entities.Artifact", b =>
                {
                    b.Property<int>("ArtifactId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // TEXT of length 128, the same shape as BuildJobs.JobId, which it references.
                    // It is nullable, so an artifact may exist with no job.
                    b.Property<string>("BuildJobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    // NOCASE here feeds into the unique (BuildJobId, FileName) index below, so
                    // file-name clashes are detected ignoring ASCII case.
                    b.Property<string>("FileName")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(255);

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsProcessedDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE");

                    // long maps to SQLite's 8-byte INTEGER, so sizes above int's 2,147,483,647
                    // bytes still fit. A missing size is NULL.
                    b.Property<long?>("Size")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Type")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("ArtifactId");

                    // Created and the two deletion flags each get a single-column index, so
                    // queries that filter or sort on any one of them can avoid a full scan of
                    // Artifacts.
                    b.HasIndex("Created");

                    b.HasIndex("IsDeleted");

                    b.HasIndex("IsProcessedDeleted");

                    // Within one build job, file names must be unique ignoring ASCII case, so
                    // 'Setup.zip' and 'setup.ZIP' collide. Rows with a NULL BuildJobId never
                    // collide, because SQLite treats NULLs as distinct in a unique index.
                    // BuildJobId leads this index, so it also covers lookups by job and no
                    // separate index is declared for that foreign key.
                    b.HasIndex("BuildJobId", "FileName")
                        .IsUnique();

                    b.ToTable("Artifacts");
                });

            // Named artifact storage owned by one account. The row is deleted with the account and
            // optionally tied to a build environment.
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

                    // Nullable NOCASE name. The unique index below compares names ignoring ASCII
                    // case, and rows with a NULL name are exempt from it.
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

                    // Storage names are unique per account ignoring ASCII case, while different
                    // accounts may reuse the same name. Because AccountId leads this index, the
                    // Account foreign key needs no separate index.
                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("ArtifactStorages");
                });

            // Keyed by ArtifactStorageId, which is also the foreign key to ArtifactStorages, so
            // each storage has at most one settings row and that row is deleted with the storage.
            modelBuilder.Entity("Landedex.Entities.ArtifactStorageSettings", b =>
                {
                    b.Property<int>("ArtifactStorageId")
                        .HasColumnType("INTEGER");

                    // The settings are one TEXT value; the schema neither looks inside it nor
                    // constrains it.
                    b.Property<string>("SettingsJson")
                        .HasColumnType("TEXT");

                    b.HasKey("ArtifactStorageId");

                    b.ToTable("ArtifactStorageSettings");
                });

            // Single-column table whose key is the address string itself. Adding an address that
            // is already present fails with a primary-key violation instead of creating a
            // duplicate, and the comparison is case-sensitive because there is no NOCASE.
            modelBuilder.Entity("Landedex.Entities.BlacklistedIP", b =>
                {
                    b.Property<string>("Address")
                        .HasColumnType("TEXT")
                        .HasMaxLength(16);

                    b.HasKey("Address");

                    b.ToTable("BlacklistedIPs");
                });

            // A build belongs to exactly one project and is deleted with it. Its branch,
            // pull-request and tag links are optional and do not cascade.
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

                    // Branch, Tag and PullRequestId are kept as text on the build itself,
                    // alongside the nullable foreign keys to the per-project branch, tag and
                    // pull-request tables. The two forms are not tied together by any constraint.
                    b.Property<string>("Branch")
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<int?>("BuildBranchId")
                        .HasColumnType("INTEGER");

                    // NOT NULL int with no unique index, so the schema does not prevent two builds
                    // of one project from sharing a BuildNumber.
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

                    // Started and Finished are nullable, while Created and Committed are NOT NULL.
                    // A build can therefore be stored before it runs, with NULL timestamps.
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

                    // Status is nullable TEXT with a 20-character cap that SQLite does not
                    // enforce, and there is no index on it.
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

                    // Generated INTEGER key. Projects.CurrentBuildId and several job tables store
                    // this value.
                    b.HasKey("BuildId");

                    b.HasIndex("BuildBranchId");

                    b.HasIndex("BuildPullRequestId");

                    b.HasIndex("BuildTagId");

                    // Supports filtering on the deletion flag without a full scan of Builds.
                    b.HasIndex("IsDeleted");

                    // A version string may occur only once per project. Version has no NOCASE, so
                    // '1.0.A' and '1.0.a' are both allowed. Builds with a NULL Version never
                    // conflict, and ProjectId, as the leading column, also serves the Project
                    // foreign key.
                    b.HasIndex("ProjectId", "Version")
                        .IsUnique();

                    b.ToTable("Builds");
                });

            // Per-project branch rows keyed by a generated id. Name and ProjectId have separate,
            // non-unique indexes, so the schema allows several rows with the same name for one
            // project.
            modelBuilder.Entity("Landedex.Entities.BuildBranch", b =>
                {
                    b.Property<int>("BuildBranchId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // FirstBuilt and LastBuilt are both NOT NULL, so a row needs both values on
                    // insert. The CLR default is written if the caller sets neither.
                    b.Property<DateTimeOffset>("FirstBuilt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("LastBuilt")
                        .HasColumnType("TEXT");

                    // Required and NOCASE, so a lookup by name on this indexed column finds 'Main'
                    // when searching for 'main'.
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

            // Same shape as ArtifactStorages: a named cache owned by an account, unique by name
            // per account ignoring ASCII case, optionally tied to a build environment.
            modelBuilder.Entity("Landedex.Entities.BuildCache", b =>
                {
                    b.Property<int>("BuildCacheId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BuildEnvironmentId")
                        .HasColumnType("INTEGER");

                    // The cache type is free TEXT capped at 100 in the model only; no check
                    // constraint limits its values.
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

                    // Unique per account, and the AccountId prefix also covers the Account foreign
                    // key. Two caches named 'Shared' and 'shared' in one account are rejected.
                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("BuildCaches");
                });

            // Shared-key one-to-one with BuildCaches: the key is the cache's id, so there is at
            // most one settings row per cache, deleted with it.
            modelBuilder.Entity("Landedex.Entities.BuildCacheSettings", b =>
                {
                    b.Property<int>("BuildCacheId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SettingsJson")
                        .HasColumnType("TEXT");

                    b.HasKey("BuildCacheId");

                    b.ToTable("BuildCacheSettings");
                });

            // Build cloud owned by an account. It is deleted with the account, but the second pass
            // restricts its deletion while BuildCloudJobs rows still reference it.
            modelBuilder.Entity("Landedex.Entities.BuildCloud", b =>
                {
                    b.Property<int>("BuildCloudId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    // ArtifactStorageName, BuildCacheName and the two fallback cloud names further
                    // down are plain TEXT, not foreign keys. The database does not check that they
                    // name an existing row, and renaming the target does not update them.
                    b.Property<string>("ArtifactStorageName")
                        .HasColumnType("TEXT");

                    b.Property<string>("BuildCacheName")
                        .HasColumnType("TEXT");

                    b.Property<int?>("BuildEnvironmentId")
                        .HasColumnType("INTEGER");

                    // BusyWorkers is nullable while WorkersCapacity is a NOT NULL int, so capacity
                    // always has a number (0 if unset) but the busy count may be unknown.
                    b.Property<int?>("BusyWorkers")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CloudType")
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Disabled")
                        .HasColumnType("INTEGER");

                    // FailedStartsCount is NOT NULL and starts at 0 on insert. FailureAttempts and
                    // FailureBackoffTimeSeconds are nullable settings where NULL means no value
                    // stored.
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

                    // LastFailed, LastSeenOnline and PlannedShutdownTime are nullable
                    // DateTimeOffset values stored as TEXT, and none of them is indexed.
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

                    // Cloud names are unique per account ignoring ASCII case. The AccountId prefix
                    // also serves the Account foreign key.
                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("BuildClouds");
                });

            // Named group within one build cloud, deleted with that cloud.
            modelBuilder.Entity("Landedex.Entities.BuildCloudGroup", b =>
                {
                    b.Property<int>("BuildCloudGroupId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("BuildCloudId")
                        .HasColumnType("INTEGER");

                    // NOCASE name capped at 30 in the model. The index on it below is not unique,
                    // so a cloud may have two groups with the same name.
                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(30);

                    b.HasKey("BuildCloudGroupId");

                    b.HasIndex("BuildCloudId");

                    b.HasIndex("Name");

                    b.ToTable("BuildCloudGroups");
                });

            // Records a job placed on a build cloud worker. The three-part key lets the same JobId
            // appear once for each distinct worker and cloud pair.
            modelBuilder.Entity("Landedex.Entities.BuildCloudJob", b =>
                {
                    // Same TEXT/40 shape as BuildJobs.WorkerId, but the two columns are not linked
                    // by a foreign key.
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

                    // CloudOrGroupName and GroupName are NOCASE, so comparisons against cloud or
                    // group names here ignore ASCII case.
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

                    // Key order is WorkerId, BuildCloudId, JobId. The key's index serves lookups
                    // by worker, or by worker and cloud, while BuildCloudId and JobId need their
                    // own indexes below because neither leads the key.
                    b.HasKey("WorkerId", "BuildCloudId", "JobId");

                    // One single-column index for each foreign key column, so every relationship
                    // declared for this table in the second pass has an index for its lookups and
                    // delete checks.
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

            // Shared-key one-to-one with BuildClouds: at most one settings row per cloud, removed
            // when the cloud is deleted.
            modelBuilder.Entity("Landedex.Entities.BuildCloudSettings", b =>
                {
                    b.Property<int>("BuildCloudId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SettingsJson")
                        .HasColumnType("TEXT");

                    b.HasKey("BuildCloudId");

                    b.ToTable("BuildCloudSettings");
                });

            // Keyed by ProjectId, which is also the foreign key to Projects. Each project has at
            // most one configuration row, deleted with the project.
            modelBuilder.Entity("Landedex.Entities.BuildConfiguration", b =>
                {
                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    // The configuration is one TEXT value; nothing in the schema parses or
                    // validates it.
                    b.Property<string>("ConfigurationJson")
                        .HasColumnType("TEXT");

                    b.HasKey("ProjectId");

                    b.ToTable("BuildConfigurations");
                });

            // Build environment owned by an account. Artifact storages, caches, clouds and worker
            // images may point to it through optional foreign keys.
            modelBuilder.Entity("Landedex.Entities.BuildEnvironment", b =>
                {
                    b.Property<int>("BuildEnvironmentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    // BuildMinutesTotal and BuildMinutesUsed are NOT NULL ints, so each holds at
                    // most 2,147,483,647 and starts at 0 if unset on insert.
                    b.Property<int>("BuildMinutesTotal")
                        .HasColumnType("INTEGER");

                    b.Property<int>("BuildMinutesUsed")
                        .HasColumnType("INTEGER");

                    // IsRequired makes CloudRegion, CloudType, Name, Status and VmSize NOT NULL,
                    // so inserting an environment with any of them null fails at the database.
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

                    // Unlike most Name columns in this model, this one is plain TEXT without
                    // NOCASE, which affects the unique index below.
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

                    // Unique per account, but case-sensitive because Name has no NOCASE: one
                    // account may hold both 'Prod' and 'prod'.
                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("BuildEnvironments");
                });

            // BuildJob shares its key with Job. JobId is both this table's primary key and a
            // required, cascading foreign key to Jobs, so a build job exists only as the
            // build-specific part of a Job row and is deleted with it.
            modelBuilder.Entity("Landedex.Entities.BuildJob", b =>
                {
                    b.Property<string>("JobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<bool>("AllowFailure")
                        .HasColumnType("INTEGER");

                    // ArtifactStorageId, BuildCacheId and BuildCloudId are plain nullable
                    // integers. No relationship is declared for them in the second pass, so the
                    // database does not check them against their tables.
                    b.Property<int?>("ArtifactStorageId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ArtifactsStoragePath")
                        .HasColumnType("TEXT");

                    // Result counters such as ArtifactsTotal, CompilationMessages* and Tests* are
                    // nullable, so a job with no results yet holds NULL rather than 0.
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

                    // Nullable TEXT capped at 40, matching BuildCloudJobs.WorkerId in shape but
                    // with no foreign key between them.
                    b.Property<string>("WorkerId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(40);

                    b.HasKey("JobId");

                    // BuildId and BuildWorkerImageId each need an index for their foreign keys.
                    // JobId, being the primary key, already has one.
                    b.HasIndex("BuildId");

                    b.HasIndex("BuildWorkerImageId");

                    b.ToTable("BuildJobs");
                });

            // Compilation messages hang off a build job through an optional BuildJobId. The link
            // does not cascade, so deleting the job leaves these rows in the database.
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

                    // Column and Line are nullable, so a message without a source position stores
                    // NULL rather than 0.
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

                    // Backs the optional BuildJob foreign key and lookups of all messages for one
                    // job.
                    b.HasIndex("BuildJobId");

                    b.ToTable("BuildJobCompilationMessages");
                });

            // Keyed by JobId, which is also the foreign key to BuildJobs, so each build job has at
            // most one counter row, deleted with the job.
            modelBuilder.Entity("Landedex.Entities.BuildJobPerformanceCounter", b =>
                {
                    b.Property<string>("JobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    // Averages and maxima are ints, so each can hold at most 2,147,483,647 in the
                    // CLR type. A rate of 3,000,000,000 bytes per second fits the database but not
                    // this property. The *Total columns are long for that reason.
                    b.Property<int>("CpuGuestRuntimeAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskReadBytesSecAvg")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DiskReadBytesSecMax")
                        .HasColumnType("INTEGER");

                    // long totals give 8-byte range, so a total of 5,000,000,000 bytes fits where
                    // an int would not.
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

                    // No indexes besides the key, because the table is read by JobId only through
                    // this key.
                    b.HasKey("JobId");

                    b.ToTable("BuildJobPerformanceCounters");
                });

            // Test results for a build job, linked through an optional BuildJobId that does not
            // cascade on delete.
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

                    // Nullable long, stored as INTEGER; the schema gives no unit for this value.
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

                    // StdErr and StdOut are unbounded TEXT, so one row can hold arbitrarily long
                    // captured output.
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

            // Messages attached to a build. BuildId is required and cascades, so they are deleted
            // with the build.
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

            // Per-project pull-request rows. Id is the external identifier as text, unrelated to
            // the generated BuildPullRequestId key.
            modelBuilder.Entity("Landedex.Entities.BuildPullRequest", b =>
                {
                    b.Property<int>("BuildPullRequestId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("FirstBuilt")
                        .HasColumnType("TEXT");

                    // Required NOCASE text capped at 20, the same cap as Builds.PullRequestId.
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

                    // Not unique, so two rows may share the same pull-request Id, including within
                    // one project.
                    b.HasIndex("Id");

                    b.HasIndex("ProjectId");

                    b.ToTable("BuildPullRequests");
                });

            // Per-project tag rows, shaped like BuildBranches: a generated key, a required NOCASE
            // Name with a non-unique index, and a cascading project link.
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

            // Worker images whose AccountId is nullable, unlike most account-owned tables. An
            // image with no account is allowed, and the relationship neither requires nor
            // cascades.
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

                    // Created is nullable here, while it is NOT NULL in most other tables of this
                    // model.
                    b.Property<DateTimeOffset?>("Created")
                        .HasColumnType("TEXT");

                    // NOT NULL int used for ordering, with no index and no uniqueness, so ties are
                    // possible.
                    b.Property<int>("DisplayOrder")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsSystem")
                        .HasColumnType("INTEGER");

                    // NOCASE name capped at 50 in the model, with no index, so names may repeat
                    // across images.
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

            // A deployment belongs to a deployment environment and is deleted with it. Its links
            // to a build job and a project are optional.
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

                    // Nullable TEXT of length 128. In the second pass this JobId references
                    // BuildJobs, while DeploymentJobs.JobId references Jobs, so the two columns of
                    // the same name point at different tables.
                    b.Property<string>("JobId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    // Nullable, so a deployment may have no project. The relationship does not
                    // cascade from Projects.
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

                    // IsDeleted, JobId and ProjectId are indexed separately. JobId and ProjectId
                    // back their foreign keys, while IsDeleted serves filtering.
                    b.HasIndex("IsDeleted");

                    b.HasIndex("JobId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Deployments");
                });

            // Deployment environment owned by an account and deleted with it. Deployments, access
            // rights, project links, settings and tags cascade from it.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironment", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AccountId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("TEXT");

                    // Nullable TEXT with a non-unique index, so lookups by key are fast but the
                    // schema allows two environments with the same key.
                    b.Property<string>("EnvironmentAccessKey")
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(100);

                    // NOT NULL INTEGER; the schema stores the number only and does not restrict
                    // its range.
                    b.Property<int>("ProjectsMode")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Provider")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("DeploymentEnvironmentId");

                    b.HasIndex("EnvironmentAccessKey");

                    b.HasIndex("IsDeleted");

                    // Environment names are unique per account ignoring ASCII case, because Name
                    // is NOCASE.
                    b.HasIndex("AccountId", "Name")
                        .IsUnique();

                    b.ToTable("DeploymentEnvironments");
                });

            // One row per environment, role and right name, whose Allowed flag records the grant.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentAccessRight", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RoleId")
                        .HasColumnType("INTEGER");

                    // Part of the key and case-sensitive, so 'Deploy' and 'deploy' would be stored
                    // as two different rights.
                    b.Property<string>("RightName")
                        .HasColumnType("TEXT")
                        .HasMaxLength(30);

                    b.Property<bool>("Allowed")
                        .HasColumnType("INTEGER");

                    // The key starts with DeploymentEnvironmentId, so it serves per-environment
                    // lookups, while RoleId gets its own index below.
                    b.HasKey("DeploymentEnvironmentId", "RoleId", "RightName");

                    b.HasIndex("RoleId");

                    b.ToTable("DeploymentEnvironmentAccessRights");
                });

            // Pure join table linking deployment environments to projects. The pair is the key, so
            // a project can be linked to a given environment only once.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentProject", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    // The composite key covers lookups by environment; the extra ProjectId index
                    // covers lookups by project.
                    b.HasKey("DeploymentEnvironmentId", "ProjectId");

                    b.HasIndex("ProjectId");

                    b.ToTable("DeploymentEnvironmentProjects");
                });

            // Shared-key one-to-one with DeploymentEnvironments, deleted with the environment.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentSettings", b =>
                {
                    b.Property<int>("DeploymentEnvironmentId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SettingsJson")
                        .HasColumnType("TEXT");

                    b.HasKey("DeploymentEnvironmentId");

                    b.ToTable("DeploymentEnvironmentSettings");
                });

            // Tags on a deployment environment. The Name index is not unique, so one environment
            // may carry the same tag twice.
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

            // JobId is the key and a cascading foreign key to Jobs, and DeploymentId is a
            // cascading foreign key to Deployments. The row is removed when either the job or the
            // deployment is deleted.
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

            // Messages for a deployment, deleted with it through the required DeploymentId.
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

            // Shared-key one-to-one with Deployments: at most one settings row per deployment,
            // deleted with it.
            modelBuilder.Entity("Landedex.Entities.DeploymentSettings", b =>
                {
                    b.Property<int>("DeploymentId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SettingsJson")
                        .HasColumnType("TEXT");

                    b.HasKey("DeploymentId");

                    b.ToTable("DeploymentSettings");
                });

            // Caller-supplied two-part string key with no other index. Lookups that do not filter
            // on PartitionKey cannot use the key's index and scan the table.
            modelBuilder.Entity("Landedex.Entities.EventLog", b =>
                {
                    b.Property<string>("PartitionKey")
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<string>("RowKey")
                        .HasColumnType("TEXT")
                        .HasMaxLength(30);

                    // Category is capped at 15 in the model only; SQLite stores longer values as
                    // they are.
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

            // Keyed by the domain string, with no NOCASE, so 'Host' and 'host' are two distinct
            // keys and lookups must match case exactly.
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

            // Installation records per account, deleted with the account. InstallationId and
            // TargetName have non-unique indexes, so repeated installation ids are allowed.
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

                    // NOCASE, so the index on TargetName answers case-insensitive lookups for
                    // ASCII letters.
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

            // Keyed by AccountId, which is also the foreign key to Accounts, so each account holds
            // at most one purchase row, deleted with the account.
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

            // Team mapping per account. RoleId is required and, per the second pass, blocks
            // deletion of the role while the team row exists.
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

                    // TeamId is the external team number and is indexed but not unique, unlike the
                    // generated GitHubTeamId key.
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

            // Base job row with a caller-supplied string key. BuildJobs and DeploymentJobs reuse
            // this JobId as their own key, and both cascade when the job is deleted.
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

                    // NOCASE TEXT with no length, holding all dependency group names in one value;
                    // SQL cannot match the individual names.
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

                    // NOT NULL int, so a job inserted without a timeout stores 0.
                    b.Property<int>("Timeout")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("Updated")
                        .HasColumnType("TEXT");

                    b.HasKey("JobId");

                    b.ToTable("Jobs");
                });

            // Messages for a job linked through an optional JobId. The link does not cascade, so
            // the database keeps these rows after the job is deleted.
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

                    // Backs the optional Job foreign key and per-job message lookups.
                    b.HasIndex("JobId");

                    b.ToTable("JobMessages");
                });

            // CreatedDate is DateTime, not DateTimeOffset, so it is stored as TEXT without any
            // offset and a value's time zone is not kept.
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

            // Feed owned by an account and optionally by a project. It is deleted with the
            // account, but the project link does not cascade.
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

                    // FeedId is NOCASE and uniquely indexed without a filter. Feeds with a NULL
                    // FeedId never clash, while 'Main' and 'main' do.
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

            // Many-to-many join between feeds and packages. The pair is the key, so a package is
            // listed once per feed, and the row is removed when either side is deleted.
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

            // Package metadata row with optional links to an artifact and to an artifact storage,
            // neither of which cascades.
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

                    // DownloadCount and VersionDownloadCount are NOT NULL ints, so each counts up
                    // to 2,147,483,647.
                    b.Property<int>("DownloadCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("IconUrl")
                        .HasColumnType("TEXT");

                    // Required NOCASE package id, so id comparisons and the composite index below
                    // ignore ASCII case.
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

                    // NOT NULL long, so sizes above 2,147,483,647 bytes fit.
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

                    // Required NOCASE version text, distinct from the VersionNumber and
                    // VersionSpecial columns below.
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

                    // Not unique, so the same Id and Version may appear in several rows. SQLite
                    // can use this index for filters on a leading prefix of its columns, such as
                    // Id alone or Id with Version, and Id comparisons follow the column's NOCASE
                    // collation.
                    b.HasIndex("Id", "Version", "VersionNumber", "IsPrerelease", "IsAbsoluteLatestVersion", "IsLatestVersion");

                    b.ToTable("NuGetPackages");
                });

            // Plans use a caller-supplied string key. Accounts.PlanId and both columns of
            // PlanUpgrades refer to it.
            modelBuilder.Entity("Landedex.Entities.Plan", b =>
                {
                    b.Property<string>("PlanId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    // Several columns share names and types with Account columns, such as quotas,
                    // sizes, timeout, worker config and default image. The schema keeps them as
                    // independent copies with no link between a plan's values and an account's.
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

                    // decimal is stored as TEXT, which keeps the exact decimal digits instead of
                    // converting them to a floating-point REAL.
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

            // Ordered upgrade paths between plans. The key (PlanId, UpgradePlanId) allows each
            // target to appear once per source plan, and SortOrder gives the order.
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

                    // PlanId leads the key and serves lookups by source plan; UpgradePlanId gets
                    // its own index below for lookups by target.
                    b.HasKey("PlanId", "UpgradePlanId");

                    b.HasIndex("UpgradePlanId");

                    b.ToTable("PlanUpgrades");
                });

            // Project owned by an account and deleted with it. Builds, access rights, tags and
            // one-to-one rows such as the configuration, deploy key and retention policy cascade
            // from it.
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

                    // Builds.ProjectId points at Projects while this column points back at one
                    // build, forming a cycle. Because this side is nullable, a project can be
                    // inserted before any build exists and set to its current build afterwards.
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

                    // NOT NULL int with no constraint tying it to Builds.BuildNumber; any
                    // increment is done outside the schema.
                    b.Property<int>("NextBuildNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RepositoryAuthentication")
                        .HasColumnType("TEXT");

                    b.Property<string>("RepositoryBranch")
                        .HasColumnType("TEXT");

                    // NOCASE and indexed (non-unique), so lookups by repository name ignore ASCII
                    // case and may return several projects.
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

                    // The schedule correlation id and crontab expression are stored on the project
                    // itself; no foreign key connects them to the Schedules table.
                    b.Property<string>("ScheduleCorrelationId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ScheduleCrontabExpression")
                        .HasColumnType("TEXT");

                    b.Property<bool>("SkipBranchesWithoutLandedexYml")
                        .HasColumnType("INTEGER");

                    // NOCASE slug capped at 100 in the model, made unique per account by the
                    // composite index below.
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

                    // StatusBadgeId and WebhookId here have plain, non-unique indexes, unlike the
                    // partial unique index on Accounts.WebhookId.
                    b.HasIndex("StatusBadgeId");

                    b.HasIndex("WebhookId");

                    // Slugs are unique within an account ignoring ASCII case: 'My-App' and
                    // 'my-app' cannot coexist in one account but may in two. AccountId as the
                    // leading column also backs the Account foreign key.
                    b.HasIndex("AccountId", "Slug")
                        .IsUnique();

                    b.ToTable("Projects");
                });

            // Same three-part shape as the deployment environment rights: one Allowed flag per
            // project, role and case-sensitive right name.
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

            // Shared-key one-to-one with Projects, reached from the project as RepositoryDeployKey
            // and deleted with it.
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

            // Shared-key one-to-one with Projects. Compared with the account policy it adds
            // DisableRetentionPolicy and has no package threshold or package-id exceptions.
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

            // Project tags with a non-unique NOCASE Name index, so one project may carry the same
            // tag more than once.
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

            // Only MessageId is indexed, as the key. Queries that filter on QueueName or
            // ScheduledEnqueue scan the table.
            modelBuilder.Entity("Landedex.Entities.QueueMessage", b =>
                {
                    b.Property<string>("MessageId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(36);

                    b.Property<string>("Body")
                        .HasColumnType("TEXT");

                    b.Property<string>("Properties")
                        .HasColumnType("TEXT");

                    // QueueName is NOT NULL, so every message must name its queue; the
                    // 50-character cap is not enforced by SQLite.
                    b.Property<string>("QueueName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<DateTimeOffset>("ScheduledEnqueue")
                        .HasColumnType("TEXT");

                    b.HasKey("MessageId");

                    b.ToTable("QueueMessages");
                });

            // Roles per account, deleted with the account. Five tables (AccountUsers,
            // DeploymentEnvironmentAccessRights, GitHubTeams, ProjectAccessRights,
            // UserInvitations) hold Restrict foreign keys to this table, so a role still in use
            // cannot be deleted directly.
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

                    // Required NOCASE name; the unique (AccountId, Name) index below makes it
                    // unique per account ignoring ASCII case.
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

            // Named schedules per account, deleted with the account. Name is required and unique
            // per account ignoring ASCII case.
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

                    // LastRun and NextRun are nullable and not indexed, so finding due schedules
                    // by NextRun scans the table.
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

            // Standalone table with no foreign keys and no indexes besides the generated key.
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

            // Single-column table keyed by the domain string, compared case-sensitively because
            // the column has no NOCASE.
            modelBuilder.Entity("Landedex.Entities.SpamEmail", b =>
                {
                    b.Property<string>("Domain")
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.HasKey("Domain");

                    b.ToTable("SpamEmails");
                });

            // Two-part key over NOCASE columns, so ('A', 'B') and ('a', 'b') name the same setting
            // and the second insert fails.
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

            // User rows; AccountUsers links them to accounts and cascades when a user is deleted.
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

                    // Required, NOCASE and uniquely indexed, so two users cannot register emails
                    // that differ only in ASCII letter case.
                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("TEXT COLLATE NOCASE")
                        .HasMaxLength(256);

                    b.Property<string>("EmailVerificationToken")
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    // Both token-issued times are DateTime, not DateTimeOffset, so they are stored
                    // as TEXT with no offset. Comparing them with the DateTimeOffset columns needs
                    // care about time zones.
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

                    // NOT NULL int, so a user inserted without it stores 0.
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

                    // Partial unique index: users without a token are left out, and two users
                    // cannot share a non-null token.
                    b.HasIndex("ApiToken")
                        .IsUnique()
                        .HasFilter("ApiToken IS NOT NULL");

                    // Each external username below is unique across users, ignoring ASCII case, so
                    // 'Dev1' and 'dev1' cannot belong to two users. The IS NOT NULL filter keeps
                    // users without that username out of the index.
                    b.HasIndex("BitBucketUsername")
                        .IsUnique()
                        .HasFilter("BitBucketUsername IS NOT NULL");

                    // No filter needed because Email is required, so every user takes part in this
                    // uniqueness check.
                    b.HasIndex("Email")
                        .IsUnique();

                    // Case-sensitive partial unique index, since EmailVerificationToken has no
                    // NOCASE: 'Ab' and 'ab' are two different tokens.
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

            // Caller-supplied string key capped at 30. Email is NOCASE but neither indexed nor
            // unique, so several invitations may target the same address.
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

            // Second pass: relationships. Calling Entity again with a name configured above
            // returns the same entity type, so these blocks attach foreign keys to the columns
            // already declared instead of defining new entities.
            modelBuilder.Entity("Landedex.Entities.Account", b =>
                {
                    // Optional reference with WithMany() and no inverse navigation on the image.
                    // With no OnDelete it keeps EF's default for optional relationships, under
                    // which tracked accounts have the key set to null when the image is deleted.
                    b.HasOne("Landedex.Entities.BuildWorkerImage", "DefaultBuildWorkerImage")
                        .WithMany()
                        .HasForeignKey("DefaultBuildWorkerImageId");

                    // String foreign key to Plans, optional and without an OnDelete, so deleting a
                    // plan does not delete accounts that use it.
                    b.HasOne("Landedex.Entities.Plan", "Plan")
                        .WithMany()
                        .HasForeignKey("PlanId");
                });

            // Only the Account link cascades. The Build, BuildJob and Project links are Restrict,
            // so with foreign keys enforced, deleting any of those rows fails while a queue row
            // still references it.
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

                    // This foreign key uses the primary-key column JobId, which is why a build job
                    // can have at most one queue row.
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

            // In a one-to-one, either side could hold the key, so HasForeignKey names the
            // dependent type explicitly. Here it is the policy, whose AccountId key doubles as the
            // foreign key.
            modelBuilder.Entity("Landedex.Entities.AccountRetentionPolicy", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithOne("AccountRetentionPolicy")
                        .HasForeignKey("Landedex.Entities.AccountRetentionPolicy", "AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // AccountUser rows disappear when either their account or their user is deleted.
            modelBuilder.Entity("Landedex.Entities.AccountUser", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("Users")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Optional team link without OnDelete, so deleting a team leaves memberships
                    // in place; EF nulls GitHubTeamId on tracked memberships.
                    b.HasOne("Landedex.Entities.GitHubTeam", "GitHubTeam")
                        .WithMany("Members")
                        .HasForeignKey("GitHubTeamId");

                    // Restrict: a role that still has members cannot be deleted, and EF will not
                    // null or remove those memberships for you.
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

            // Optional link without OnDelete, so deleting a build job does not delete its
            // artifacts; tracked artifacts get a NULL BuildJobId instead.
            modelBuilder.Entity("Landedex.Entities.Artifact", b =>
                {
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany("Artifacts")
                        .HasForeignKey("BuildJobId");
                });

            // Account side uses WithMany() with no inverse collection, so an account's storages
            // are reached only by querying this table.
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

            // Required, cascading one-to-one: the settings row cannot exist without its storage
            // and is deleted with it.
            modelBuilder.Entity("Landedex.Entities.ArtifactStorageSettings", b =>
                {
                    b.HasOne("Landedex.Entities.ArtifactStorage", "ArtifactStorage")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.ArtifactStorageSettings", "ArtifactStorageId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Build's branch, pull-request and tag links are optional, with no inverse collections
            // and no cascade.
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

                    // Deleting a project cascades to all of its builds, which in turn cascade to
                    // their jobs and messages.
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("Builds")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Branch rows are deleted with their project, and Builds.BuildBranchId is optional, so
            // builds do not require these rows.
            modelBuilder.Entity("Landedex.Entities.BuildBranch", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Same two relationships as ArtifactStorage: a required cascading account link and an
            // optional environment link listed under BuildEnvironment.BuildCaches.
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

            // Required one-to-one, deleted with its cache.
            modelBuilder.Entity("Landedex.Entities.BuildCacheSettings", b =>
                {
                    b.HasOne("Landedex.Entities.BuildCache", "BuildCache")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.BuildCacheSettings", "BuildCacheId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Cascades from the account. The optional environment link makes the cloud appear in
            // BuildEnvironment.BuildClouds.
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

            // Groups are deleted with their cloud and listed as BuildCloud.Groups.
            modelBuilder.Entity("Landedex.Entities.BuildCloudGroup", b =>
                {
                    b.HasOne("Landedex.Entities.BuildCloud", "BuildCloud")
                        .WithMany("Groups")
                        .HasForeignKey("BuildCloudId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Only the Account link cascades. Build, BuildCloud, BuildJob and Project are
            // Restrict, so those rows cannot be deleted while a BuildCloudJobs row references
            // them. Storage, cache and image links are optional.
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

                    // A cloud with recorded jobs cannot be deleted until those job rows are
                    // removed, even though the cloud itself cascades from its account.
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

            // Required one-to-one, deleted with its cloud.
            modelBuilder.Entity("Landedex.Entities.BuildCloudSettings", b =>
                {
                    b.HasOne("Landedex.Entities.BuildCloud", "BuildCloud")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.BuildCloudSettings", "BuildCloudId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Reached from the project as Configuration and removed with it.
            modelBuilder.Entity("Landedex.Entities.BuildConfiguration", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithOne("Configuration")
                        .HasForeignKey("Landedex.Entities.BuildConfiguration", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Environments cascade from the account. Their dependent storages, caches, clouds and
            // images use optional links without cascade.
            modelBuilder.Entity("Landedex.Entities.BuildEnvironment", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("BuildEnvironments")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // A BuildJob row is removed when either its Build or its Job is deleted, since both
            // required links cascade.
            modelBuilder.Entity("Landedex.Entities.BuildJob", b =>
                {
                    b.HasOne("Landedex.Entities.Build", "Build")
                        .WithMany("Jobs")
                        .HasForeignKey("BuildId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Optional image link without inverse navigation and without cascade.
                    b.HasOne("Landedex.Entities.BuildWorkerImage", "BuildWorkerImage")
                        .WithMany()
                        .HasForeignKey("BuildWorkerImageId");

                    b.HasOne("Landedex.Entities.Job", "Job")
                        .WithMany()
                        .HasForeignKey("JobId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Optional link, listed as BuildJob.CompilationMessages; deleting the job leaves these
            // rows with a NULL BuildJobId where EF tracks them.
            modelBuilder.Entity("Landedex.Entities.BuildJobCompilationMessage", b =>
                {
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany("CompilationMessages")
                        .HasForeignKey("BuildJobId");
                });

            // Required one-to-one keyed on JobId, reached as BuildJob.PerformanceCounters and
            // deleted with the job.
            modelBuilder.Entity("Landedex.Entities.BuildJobPerformanceCounter", b =>
                {
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithOne("PerformanceCounters")
                        .HasForeignKey("Landedex.Entities.BuildJobPerformanceCounter", "JobId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Optional link listed as BuildJob.Tests, with EF's default optional delete behaviour
            // instead of cascade.
            modelBuilder.Entity("Landedex.Entities.BuildJobTest", b =>
                {
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany("Tests")
                        .HasForeignKey("BuildJobId");
                });

            // Messages are deleted with their build.
            modelBuilder.Entity("Landedex.Entities.BuildMessage", b =>
                {
                    b.HasOne("Landedex.Entities.Build", "Build")
                        .WithMany("Messages")
                        .HasForeignKey("BuildId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Pull-request rows cascade from their project, like branches and tags.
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

            // Both links are optional. Account uses WithMany() with no inverse, while
            // BuildEnvironment lists its images as BuildWorkerImages.
            modelBuilder.Entity("Landedex.Entities.BuildWorkerImage", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId");

                    b.HasOne("Landedex.Entities.BuildEnvironment", "BuildEnvironment")
                        .WithMany("BuildWorkerImages")
                        .HasForeignKey("BuildEnvironmentId");
                });

            // Deployments cascade from their environment. Their BuildJob and Project links are
            // optional and do not cascade.
            modelBuilder.Entity("Landedex.Entities.Deployment", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithMany("Deployments")
                        .HasForeignKey("DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // JobId here references BuildJobs, listed as BuildJob.Deployments, unlike
                    // DeploymentJobs.JobId, which references Jobs.
                    b.HasOne("Landedex.Entities.BuildJob", "BuildJob")
                        .WithMany("Deployments")
                        .HasForeignKey("JobId");

                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId");
                });

            // Environments cascade from the account and are listed as
            // Account.DeploymentEnvironments.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironment", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("DeploymentEnvironments")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Rights are deleted with their environment, but the Role link is Restrict, so a role
            // named in a right cannot be deleted first.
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

            // Deleting an environment removes its project links, while deleting a project that is
            // still linked to an environment is refused by the Restrict link.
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

            // Required one-to-one, deleted with its environment.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentSettings", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.DeploymentEnvironmentSettings", "DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Tags are deleted with their environment.
            modelBuilder.Entity("Landedex.Entities.DeploymentEnvironmentTag", b =>
                {
                    b.HasOne("Landedex.Entities.DeploymentEnvironment", "DeploymentEnvironment")
                        .WithMany("Tags")
                        .HasForeignKey("DeploymentEnvironmentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Both required links cascade, so a deployment job row goes with either its deployment
            // or its job.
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

            // Messages are deleted with their deployment.
            modelBuilder.Entity("Landedex.Entities.DeploymentMessage", b =>
                {
                    b.HasOne("Landedex.Entities.Deployment", "Deployment")
                        .WithMany("Messages")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Required one-to-one, deleted with its deployment.
            modelBuilder.Entity("Landedex.Entities.DeploymentSettings", b =>
                {
                    b.HasOne("Landedex.Entities.Deployment", "Deployment")
                        .WithOne("Settings")
                        .HasForeignKey("Landedex.Entities.DeploymentSettings", "DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Installations cascade from the account and are listed as
            // Account.GitHubAppInstallations.
            modelBuilder.Entity("Landedex.Entities.GitHubAppInstallation", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("GitHubAppInstallations")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Required one-to-one keyed on AccountId, reached as
            // Account.GitHubMarketplacePurchase.
            modelBuilder.Entity("Landedex.Entities.GitHubMarketplacePurchase", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithOne("GitHubMarketplacePurchase")
                        .HasForeignKey("Landedex.Entities.GitHubMarketplacePurchase", "AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Teams cascade from the account, but their Role link is Restrict, so a role assigned
            // to a team cannot be deleted.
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

            // Optional link to Jobs without cascade, listed as Job.Messages.
            modelBuilder.Entity("Landedex.Entities.JobMessage", b =>
                {
                    b.HasOne("Landedex.Entities.Job", "Job")
                        .WithMany("Messages")
                        .HasForeignKey("JobId");
                });

            // Feeds cascade from the account. The project link is optional, so deleting a project
            // does not delete its feeds.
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

            // Both sides cascade, so deleting either a feed or a package removes the link rows
            // between them.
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

            // Both links are optional and non-cascading, so packages outlive their artifact or
            // storage rows.
            modelBuilder.Entity("Landedex.Entities.NuGetPackage", b =>
                {
                    b.HasOne("Landedex.Entities.Artifact", "Artifact")
                        .WithMany("NuGetPackages")
                        .HasForeignKey("ArtifactId");

                    b.HasOne("Landedex.Entities.ArtifactStorage", "ArtifactStorage")
                        .WithMany()
                        .HasForeignKey("ArtifactStorageId");
                });

            // Optional default-image link without inverse navigation, mirroring the one on
            // Account.
            modelBuilder.Entity("Landedex.Entities.Plan", b =>
                {
                    b.HasOne("Landedex.Entities.BuildWorkerImage", "DefaultBuildWorkerImage")
                        .WithMany()
                        .HasForeignKey("DefaultBuildWorkerImageId");
                });

            // Two foreign keys to Plans with different delete rules. Deleting a plan removes its
            // own upgrade rows, but fails while another plan still lists it as an upgrade target.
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

            // Projects cascade from the account and are listed as Account.Projects.
            modelBuilder.Entity("Landedex.Entities.Project", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("Projects")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Optional, no inverse navigation and no cascade: the back-reference from a
                    // project to one of its builds, which makes the project–build cycle
                    // insertable.
                    b.HasOne("Landedex.Entities.Build", "CurrentBuild")
                        .WithMany()
                        .HasForeignKey("CurrentBuildId");
                });

            // Rights cascade from the project, while the Role link is Restrict.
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

            // Required one-to-one, reached as Project.RepositoryDeployKey and deleted with the
            // project.
            modelBuilder.Entity("Landedex.Entities.ProjectDeployKey", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithOne("RepositoryDeployKey")
                        .HasForeignKey("Landedex.Entities.ProjectDeployKey", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Required one-to-one, reached as Project.ProjectRetentionPolicy and deleted with the
            // project.
            modelBuilder.Entity("Landedex.Entities.ProjectRetentionPolicy", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithOne("ProjectRetentionPolicy")
                        .HasForeignKey("Landedex.Entities.ProjectRetentionPolicy", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Tags are deleted with their project.
            modelBuilder.Entity("Landedex.Entities.ProjectTag", b =>
                {
                    b.HasOne("Landedex.Entities.Project", "Project")
                        .WithMany("Tags")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Roles cascade from the account and are listed as Account.Roles.
            modelBuilder.Entity("Landedex.Entities.Role", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("Roles")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Schedules cascade from the account, with WithMany() and no inverse collection on
            // Account.
            modelBuilder.Entity("Landedex.Entities.Schedule", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Invitations cascade from the account and are listed as Account.UserInvitations.
            modelBuilder.Entity("Landedex.Entities.UserInvitation", b =>
                {
                    b.HasOne("Landedex.Entities.Account", "Account")
                        .WithMany("UserInvitations")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // The fifth Restrict link to Roles: a role named in a pending invitation
                    // cannot be deleted until the invitation is removed.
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
