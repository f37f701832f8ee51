using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Landedex.DataAccess.SQLite.Migrations
{
    [DbContext(typeof(SQLiteLandedexDatabaseContext))]
    [Migration("20200331182715_BuildEnvironments")]
    public partial class BuildEnvironments : Migration
    {
        /// <summary>
        /// EF Core applies these operations in the order they are written. A new step that reads a
        /// column or table must come after the step that creates it.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing Jobs rows get 0 for Timeout. SQLite only accepts ADD COLUMN with NOT NULL
            // when a non-null default is given, so defaultValue is required here.
            migrationBuilder.AddColumn<int>(
                name: "Timeout",
                table: "Jobs",
                nullable: false,
                defaultValue: 0);

            // Added as a plain nullable column, so every existing worker image starts with a null
            // link. The BuildWorkerImages rebuild further down selects this column, so this
            // AddColumn must run first or that INSERT ... SELECT fails on an unknown column.
            migrationBuilder.AddColumn<int>(
                name: "BuildEnvironmentId",
                table: "BuildWorkerImages",
                nullable: true);

            // Existing images get false. Like Status below, this column is selected by the
            // BuildWorkerImages rebuild, so it must exist before that copy runs.
            migrationBuilder.AddColumn<bool>(
                name: "IsSystem",
                table: "BuildWorkerImages",
                nullable: false,
                defaultValue: false);

            // Existing images get null. The rebuilt table keeps Status nullable, unlike
            // BuildEnvironments.Status, which is NOT NULL.
            migrationBuilder.AddColumn<string>(
                name: "Status",
                table: "BuildWorkerImages",
                nullable: true);

            // BuildJobs is not rebuilt below, so WorkerId stays a plain column without
            // constraints. SQLite does not enforce declared text lengths, so the 40-character
            // limit rests on the application model.
            migrationBuilder.AddColumn<string>(
                name: "WorkerId",
                table: "BuildJobs",
                maxLength: 40,
                nullable: true);

            // Like the columns on BuildWorkerImages, BuildCaches and ArtifactStorages, this starts
            // null for every existing row. The constraint to BuildEnvironments only comes with the
            // rebuild of BuildClouds below.
            migrationBuilder.AddColumn<int>(
                name: "BuildEnvironmentId",
                table: "BuildClouds",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "BuildEnvironmentId",
                table: "BuildCaches",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "BuildEnvironmentId",
                table: "ArtifactStorages",
                nullable: true);

            // Existing accounts get null. The value is stored as a single text column, and nothing
            // in this migration reads or constrains it.
            migrationBuilder.AddColumn<string>(
                name: "AllowedBuildClouds",
                table: "Accounts",
                nullable: true);

            // Must be created before the four rebuilt tables, because their new foreign keys name
            // this table as principal. Every column except Updated is NOT NULL, so an insert must
            // supply all names, cloud settings, counters, Status and Created.
            migrationBuilder.CreateTable(
                name: "BuildEnvironments",
                columns: table => new
                {
                    BuildEnvironmentId = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountId = table.Column<int>(nullable: false),
                    Name = table.Column<string>(maxLength: 100, nullable: false),
                    CloudType = table.Column<string>(nullable: false),
                    CloudRegion = table.Column<string>(nullable: false),
                    VmSize = table.Column<string>(nullable: false),
                    DiskSize = table.Column<int>(nullable: false),
                    BuildMinutesTotal = table.Column<int>(nullable: false),
                    BuildMinutesUsed = table.Column<int>(nullable: false),
                    CustomImagesTotal = table.Column<int>(nullable: false),
                    Status = table.Column<string>(nullable: false),
                    IsDeleted = table.Column<bool>(nullable: false),
                    Created = table.Column<DateTimeOffset>(nullable: false),
                    Updated = table.Column<DateTimeOffset>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BuildEnvironments", x => x.BuildEnvironmentId);
                    // While enforcement is on, deleting an account row also deletes that account's
                    // environments.
                    table.ForeignKey(
                        name: "FK_BuildEnvironments_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "AccountId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Names are unique only within one account. Account 7 and account 8 may both have
            // "Linux", but account 7 cannot have two. Name has no NOCASE collation here, so
            // "Linux" and "linux" can coexist in one account.
            migrationBuilder.CreateIndex(
                name: "IX_BuildEnvironments_AccountId_Name",
                table: "BuildEnvironments",
                columns: new[] { "AccountId", "Name" },
                unique: true);

            migrationBuilder.Sql($@"PRAGMA foreign_keys=OFF", true);

            // Declares every column the copy below selects, plus the new constraint to
            // BuildEnvironments. A column left out of this definition would be lost when the
            // original table is dropped. TEXT COLLATE NOCASE makes comparisons on Name, including
            // the unique index below, ignore case.
            migrationBuilder.CreateTable(
                name: "new_ArtifactStorages",
                columns: table => new
                {
                    ArtifactStorageId = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountId = table.Column<int>(nullable: false),
                    BuildEnvironmentId = table.Column<int>(nullable: true),
                    Name = table.Column<string>(type: "TEXT COLLATE NOCASE", maxLength: 100, nullable: true),
                    StorageType = table.Column<string>(maxLength: 100, nullable: true),
                    IsDeleted = table.Column<bool>(nullable: false),
                    Created = table.Column<DateTimeOffset>(nullable: false),
                    Updated = table.Column<DateTimeOffset>(nullable: true)
                },
                constraints: table =>
                {
                    // The constraints are declared on the new table. The rename below keeps them,
                    // so the renamed table keeps both foreign keys.
                    table.PrimaryKey("PK_ArtifactStorages", x => x.ArtifactStorageId);
                    table.ForeignKey(
                        name: "FK_ArtifactStorages_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "AccountId",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict means that, while enforcement is on, deleting an environment is
                    // rejected while any storage still points at it. A null BuildEnvironmentId
                    // references nothing and is never checked.
                    table.ForeignKey(
                        name: "FK_ArtifactStorages_BuildEnvironments_BuildEnvironmentId",
                        column: x => x.BuildEnvironmentId,
                        principalTable: "BuildEnvironments",
                        principalColumn: "BuildEnvironmentId",
                        onDelete: ReferentialAction.Restrict);
                });

            // The two column lists pair by position, so they must stay in the same order.
            // ArtifactStorageId values are copied as they are, so ids held elsewhere still match
            // the same rows. DROP followed by RENAME gives the new table the original name.
            migrationBuilder.Sql($@"
                INSERT INTO new_ArtifactStorages 
                  (
                    ArtifactStorageId,
                    AccountId,
                    BuildEnvironmentId,
                    Name,
                    StorageType,
                    IsDeleted,
                    Created,
                    Updated
                  )
                  SELECT
                    ArtifactStorageId,
                    AccountId,
                    BuildEnvironmentId,
                    Name,
                    StorageType,
                    IsDeleted,
                    Created,
                    Updated
                  FROM ArtifactStorages;

                DROP TABLE ArtifactStorages;
                ALTER TABLE new_ArtifactStorages RENAME TO ArtifactStorages;"
            , false);
            
            // Dropping the original table also dropped its indexes, so both are created again
            // here. Because Name is NOCASE, an account holding both "Main" and "main" makes this
            // unique index fail and stops the migration. Several rows with a null Name are
            // allowed, because SQLite treats NULLs as distinct in a unique index.
            migrationBuilder.CreateIndex(
                name: "IX_ArtifactStorages_AccountId_Name",
                table: "ArtifactStorages",
                columns: new[] { "AccountId", "Name" },
                unique: true);

            // This non-unique index serves lookups by environment and the child-row search SQLite
            // makes when an environment is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ArtifactStorages_BuildEnvironmentId",
                table: "ArtifactStorages",
                column: "BuildEnvironmentId");

            // Same rebuild as for ArtifactStorages, with CacheType in place of StorageType. The
            // same column-order and NOCASE rules apply.
            migrationBuilder.CreateTable(
                name: "new_BuildCaches",
                columns: table => new
                {
                    BuildCacheId = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountId = table.Column<int>(nullable: false),
                    BuildEnvironmentId = table.Column<int>(nullable: true),
                    Name = table.Column<string>(type: "TEXT COLLATE NOCASE", maxLength: 100, nullable: true),
                    CacheType = table.Column<string>(maxLength: 100, nullable: true),
                    IsDeleted = table.Column<bool>(nullable: false),
                    Created = table.Column<DateTimeOffset>(nullable: false),
                    Updated = table.Column<DateTimeOffset>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BuildCaches", x => x.BuildCacheId);
                    table.ForeignKey(
                        name: "FK_BuildCaches_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "AccountId",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_BuildCaches_BuildEnvironments_BuildEnvironmentId",
                        column: x => x.BuildEnvironmentId,
                        principalTable: "BuildEnvironments",
                        principalColumn: "BuildEnvironmentId",
                        onDelete: ReferentialAction.Restrict);
                });
            
            // The cache ids are kept, and the copy runs inside the migration's transaction
            // (false), like the storage copy.
            migrationBuilder.Sql($@"
                INSERT INTO new_BuildCaches 
                  (
                    BuildCacheId,
                    AccountId,
                    BuildEnvironmentId,
                    Name,
                    CacheType,
                    IsDeleted,
                    Created,
                    Updated
                  )
                  SELECT
                    BuildCacheId,
                    AccountId,
                    BuildEnvironmentId,
                    Name,
                    CacheType,
                    IsDeleted,
                    Created,
                    Updated
                  FROM BuildCaches;

                DROP TABLE BuildCaches;
                ALTER TABLE new_BuildCaches RENAME TO BuildCaches;"
            , false);

            // Recreated after the drop. Cache names that differ only in case within one account
            // would make this unique index fail.
            migrationBuilder.CreateIndex(
                name: "IX_BuildCaches_AccountId_Name",
                table: "BuildCaches",
                columns: new[] { "AccountId", "Name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_BuildCaches_BuildEnvironmentId",
                table: "BuildCaches",
                column: "BuildEnvironmentId");

            // The widest of the rebuilt tables. Every column declared here has to appear in both
            // lists of the INSERT below, or its values are lost when the original is dropped.
            migrationBuilder.CreateTable(
                name: "new_BuildClouds",
                columns: table => new
                {
                    BuildCloudId = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountId = table.Column<int>(nullable: false),
                    BuildEnvironmentId = table.Column<int>(nullable: true),
                    Name = table.Column<string>(type: "TEXT COLLATE NOCASE", maxLength: 100, nullable: true),
                    GroupDistributionStrategy = table.Column<string>(maxLength: 50, nullable: true),
                    HostAuthorizationToken = table.Column<string>(maxLength: 100, nullable: true),
                    WorkersCapacity = table.Column<int>(nullable: false),
                    Disabled = table.Column<bool>(nullable: false),
                    BusyWorkers = table.Column<int>(nullable: true),
                    FailedStartsCount = table.Column<int>(nullable: false),
                    LastFailed = table.Column<DateTimeOffset>(nullable: true),
                    LastSeenOnline = table.Column<DateTimeOffset>(nullable: true),
                    CloudType = table.Column<string>(maxLength: 100, nullable: true),
                    ProvisionFallbackCloudName = table.Column<string>(nullable: true),
                    JobStartTimeoutSeconds = table.Column<int>(nullable: true),
                    JobStartAttempts = table.Column<int>(nullable: true),
                    JobStartFailureFallbackCloudName = table.Column<string>(nullable: true),
                    FailureAttempts = table.Column<int>(nullable: true),
                    FailureBackoffTimeSeconds = table.Column<int>(nullable: true),
                    PlannedShutdownTime = table.Column<DateTimeOffset>(nullable: true),
                    ArtifactStorageName = table.Column<string>(nullable: true),
                    BuildCacheName = table.Column<string>(nullable: true),
                    IsDeleted = table.Column<bool>(nullable: false),
                    Created = table.Column<DateTimeOffset>(nullable: false),
                    Updated = table.Column<DateTimeOffset>(nullable: true)
                },
                constraints: table =>
                {
                    // The constraints are set up exactly as on the other rebuilt tables: cascade
                    // from Accounts, restrict toward BuildEnvironments.
                    table.PrimaryKey("PK_BuildClouds", x => x.BuildCloudId);
                    table.ForeignKey(
                        name: "FK_BuildClouds_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "AccountId",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_BuildClouds_BuildEnvironments_BuildEnvironmentId",
                        column: x => x.BuildEnvironmentId,
                        principalTable: "BuildEnvironments",
                        principalColumn: "BuildEnvironmentId",
                        onDelete: ReferentialAction.Restrict);
                });

            // All 25 columns are copied unchanged, in matching positions. Adding a column to the
            // table definition without adding it to both lists here leaves it empty for every
            // existing cloud.
            migrationBuilder.Sql($@"
                INSERT INTO new_BuildClouds 
                  (
                    BuildCloudId,
                    AccountId,
                    BuildEnvironmentId,
                    Name,
                    GroupDistributionStrategy,
                    HostAuthorizationToken,
                    WorkersCapacity,
                    Disabled,
                    BusyWorkers,
                    FailedStartsCount,
                    LastFailed,
                    LastSeenOnline,
                    CloudType,
                    ProvisionFallbackCloudName,
                    JobStartTimeoutSeconds,
                    JobStartAttempts,
                    JobStartFailureFallbackCloudName,
                    FailureAttempts,
                    FailureBackoffTimeSeconds,
                    PlannedShutdownTime,
                    ArtifactStorageName,
                    BuildCacheName,
                    IsDeleted,
                    Created,
                    Updated
                  )
                  SELECT
                    BuildCloudId,
                    AccountId,
                    BuildEnvironmentId,
                    Name,
                    GroupDistributionStrategy,
                    HostAuthorizationToken,
                    WorkersCapacity,
                    Disabled,
                    BusyWorkers,
                    FailedStartsCount,
                    LastFailed,
                    LastSeenOnline,
                    CloudType,
                    ProvisionFallbackCloudName,
                    JobStartTimeoutSeconds,
                    JobStartAttempts,
                    JobStartFailureFallbackCloudName,
                    FailureAttempts,
                    FailureBackoffTimeSeconds,
                    PlannedShutdownTime,
                    ArtifactStorageName,
                    BuildCacheName,
                    IsDeleted,
                    Created,
                    Updated
                  FROM BuildClouds;

                DROP TABLE BuildClouds;
                ALTER TABLE new_BuildClouds RENAME TO BuildClouds;"
            , false);

            // Recreated on the renamed table. Because Name is NOCASE, cloud names in one account
            // must differ by more than case.
            migrationBuilder.CreateIndex(
                name: "IX_BuildClouds_AccountId_Name",
                table: "BuildClouds",
                columns: new[] { "AccountId", "Name" },
                unique: true);

            // Supports finding the clouds of an environment and the check SQLite makes when an
            // environment is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_BuildClouds_BuildEnvironmentId",
                table: "BuildClouds",
                column: "BuildEnvironmentId");

            // Differs from the other rebuilt tables: AccountId and Created are nullable, and Name
            // is limited to 50 characters. Images with a null AccountId belong to no account and
            // are untouched by the account cascade.
            migrationBuilder.CreateTable(
                name: "new_BuildWorkerImages",
                columns: table => new
                {
                    BuildWorkerImageId = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountId = table.Column<int>(nullable: true),
                    BuildEnvironmentId = table.Column<int>(nullable: true),
                    Name = table.Column<string>(type: "TEXT COLLATE NOCASE", maxLength: 50, nullable: true),
                    DisplayOrder = table.Column<int>(nullable: false),
                    BuildCloudName = table.Column<string>(nullable: true),
                    OsType = table.Column<string>(nullable: true),
                    IsSystem = table.Column<bool>(nullable: false),
                    IsDeleted = table.Column<bool>(nullable: false),
                    Status = table.Column<string>(nullable: true),
                    Created = table.Column<DateTimeOffset>(nullable: true),
                    Updated = table.Column<DateTimeOffset>(nullable: true)
                },
                constraints: table =>
                {
                    // IsSystem and Status are declared in this table, so the values added at the
                    // top of Up survive the rebuild.
                    table.PrimaryKey("PK_BuildWorkerImages", x => x.BuildWorkerImageId);
                    table.ForeignKey(
                        name: "FK_BuildWorkerImages_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "AccountId",
                        onDelete: ReferentialAction.Cascade);
                    // As with the other tables, an environment that is still referenced by an
                    // image cannot be deleted while enforcement is on.
                    table.ForeignKey(
                        name: "FK_BuildWorkerImages_BuildEnvironments_BuildEnvironmentId",
                        column: x => x.BuildEnvironmentId,
                        principalTable: "BuildEnvironments",
                        principalColumn: "BuildEnvironmentId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Selects IsSystem, Status and BuildEnvironmentId, which exist on the old table only
            // because of the AddColumn calls at the top of Up.
            migrationBuilder.Sql($@"
                INSERT INTO new_BuildWorkerImages 
                  (
                    BuildWorkerImageId,
                    AccountId,
                    BuildEnvironmentId,
                    Name,
                    DisplayOrder,
                    BuildCloudName,
                    OsType,
                    IsSystem,
                    IsDeleted,
                    Status,
                    Created,
                    Updated
                  )
                  SELECT
                    BuildWorkerImageId,
                    AccountId,
                    BuildEnvironmentId,
                    Name,
                    DisplayOrder,
                    BuildCloudName,
                    OsType,
                    IsSystem,
                    IsDeleted,
                    Status,
                    Created,
                    Updated
                  FROM BuildWorkerImages;

                DROP TABLE BuildWorkerImages;
                ALTER TABLE new_BuildWorkerImages RENAME TO BuildWorkerImages;"
            , false);

            // Unlike the other three tables, this index is non-unique, and no Name index is
            // created. Two images in one account may therefore share a name.
            migrationBuilder.CreateIndex(
                name: "IX_BuildWorkerImages_AccountId",
                table: "BuildWorkerImages",
                column: "AccountId");

            // Indexes the child column of the new foreign key, as on the other rebuilt tables.
            migrationBuilder.CreateIndex(
                name: "IX_BuildWorkerImages_BuildEnvironmentId",
                table: "BuildWorkerImages",
                column: "BuildEnvironmentId");

            // Enforcement resumes outside any transaction. SQLite does not recheck existing rows
            // when it does. Every copied BuildEnvironmentId is null, because the column was only
            // just added, so no copied row breaks the new constraints.
            migrationBuilder.Sql($@"PRAGMA foreign_keys=ON", true);
        }
    }
}
