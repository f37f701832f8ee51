/*
 * An Entity Framework Core migration that introduces build environments. Up first adds columns to
 * existing tables, then creates the BuildEnvironments table owned by an account, then indexes the
 * new link columns, and last adds foreign keys from four tables to the new table. The foreign keys
 * come last because they can only point at BuildEnvironments once it exists.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace Landedex.DataAccess.SqlServer.Migrations
{
    [DbContext(typeof(SqlServerLandedexDatabaseContext))]
    [Migration("20200331201022_BuildEnvironments")]
    public partial class BuildEnvironments : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Jobs already holds rows, so a non-nullable column needs a default; each existing job
            // gets a Timeout of 0.
            migrationBuilder.AddColumn<int>(
                name: "Timeout",
                table: "Jobs",
                nullable: false,
                defaultValue: 0);

            // Nullable, so existing worker images start with no environment; a null passes the
            // foreign key added at the end of Up.
            migrationBuilder.AddColumn<int>(
                name: "BuildEnvironmentId",
                table: "BuildWorkerImages",
                nullable: true);

            // Existing worker images all become non-system (false) through the default value.
            migrationBuilder.AddColumn<bool>(
                name: "IsSystem",
                table: "BuildWorkerImages",
                nullable: false,
                defaultValue: false);

            // Nullable with no default, so existing rows get null here.
            migrationBuilder.AddColumn<string>(
                name: "Status",
                table: "BuildWorkerImages",
                nullable: true);

            // Capped at 40 characters, unlike the unbounded string columns elsewhere in this
            // migration.
            migrationBuilder.AddColumn<string>(
                name: "WorkerId",
                table: "BuildJobs",
                maxLength: 40,
                nullable: true);

            // Uses the same nullable pattern as BuildWorkerImages, so existing clouds, caches and
            // artifact storages stay unlinked until a value is set.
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

            migrationBuilder.AddColumn<string>(
                name: "AllowedBuildClouds",
                table: "Accounts",
                nullable: true);

            // The key is an identity column that starts at 1 and steps by 1. Every other column is
            // required except Updated, which can stay null while Created is always set.
            migrationBuilder.CreateTable(
                name: "BuildEnvironments",
                columns: table => new
                {
                    BuildEnvironmentId = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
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
                    // With cascade, deleting an account also deletes its build environments.
                    table.ForeignKey(
                        name: "FK_BuildEnvironments_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "AccountId",
                        onDelete: ReferentialAction.Cascade);
                });

            // These indexes cover the new nullable link columns that the foreign keys below check.
            migrationBuilder.CreateIndex(
                name: "IX_BuildWorkerImages_BuildEnvironmentId",
                table: "BuildWorkerImages",
                column: "BuildEnvironmentId");

            migrationBuilder.CreateIndex(
                name: "IX_BuildClouds_BuildEnvironmentId",
                table: "BuildClouds",
                column: "BuildEnvironmentId");

            migrationBuilder.CreateIndex(
                name: "IX_BuildCaches_BuildEnvironmentId",
                table: "BuildCaches",
                column: "BuildEnvironmentId");

            migrationBuilder.CreateIndex(
                name: "IX_ArtifactStorages_BuildEnvironmentId",
                table: "ArtifactStorages",
                column: "BuildEnvironmentId");

            // Names are unique per account, not globally. For example, account 1 and account 2 may
            // each have an environment named "prod", but a second "prod" for account 1 is
            // rejected.
            migrationBuilder.CreateIndex(
                name: "IX_BuildEnvironments_AccountId_Name",
                table: "BuildEnvironments",
                columns: new[] { "AccountId", "Name" },
                unique: true);

            // Restrict blocks deleting an environment while any artifact storage still references
            // it. An account delete that cascades to such an environment is blocked too.
            migrationBuilder.AddForeignKey(
                name: "FK_ArtifactStorages_BuildEnvironments_BuildEnvironmentId",
                table: "ArtifactStorages",
                column: "BuildEnvironmentId",
                principalTable: "BuildEnvironments",
                principalColumn: "BuildEnvironmentId",
                onDelete: ReferentialAction.Restrict);

            // Build caches follow the same Restrict rule, so references to an environment must be
            // cleared or removed before that environment can be deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_BuildCaches_BuildEnvironments_BuildEnvironmentId",
                table: "BuildCaches",
                column: "BuildEnvironmentId",
                principalTable: "BuildEnvironments",
                principalColumn: "BuildEnvironmentId",
                onDelete: ReferentialAction.Restrict);

            // Build clouds get the same Restrict rule.
            migrationBuilder.AddForeignKey(
                name: "FK_BuildClouds_BuildEnvironments_BuildEnvironmentId",
                table: "BuildClouds",
                column: "BuildEnvironmentId",
                principalTable: "BuildEnvironments",
                principalColumn: "BuildEnvironmentId",
                onDelete: ReferentialAction.Restrict);

            // Worker images get the same Restrict rule, which completes the four foreign keys that
            // point at BuildEnvironments.
            migrationBuilder.AddForeignKey(
                name: "FK_BuildWorkerImages_BuildEnvironments_BuildEnvironmentId",
                table: "BuildWorkerImages",
                column: "BuildEnvironmentId",
                principalTable: "BuildEnvironments",
                principalColumn: "BuildEnvironmentId",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
