/*
 * Undoes the BuildEnvironments migration in dependency order. The foreign keys that point into
 * BuildEnvironments go first, then that table, then the indexes on each BuildEnvironmentId column,
 * and last every column the migration added to existing tables. Each step removes something that a
 * later step would otherwise run into.
 */
using Landedex.DataAccess;
using Landedex.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Landedex.DataAccess.SQLite.Migrations
{
    public partial class BuildEnvironments : Migration
    {
        /// <summary>
        /// Undoes this migration. Every column dropped here takes the values it held with it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These four foreign keys point into BuildEnvironments, so they must be dropped before
            // that table.
            migrationBuilder.DropForeignKey(
                name: "FK_ArtifactStorages_BuildEnvironments_BuildEnvironmentId",
                table: "ArtifactStorages");

            // Each key name must match the name Up gave it when it rebuilt these tables, since
            // each drop finds its key by name.
            migrationBuilder.DropForeignKey(
                name: "FK_BuildCaches_BuildEnvironments_BuildEnvironmentId",
                table: "BuildCaches");

            migrationBuilder.DropForeignKey(
                name: "FK_BuildClouds_BuildEnvironments_BuildEnvironmentId",
                table: "BuildClouds");

            migrationBuilder.DropForeignKey(
                name: "FK_BuildWorkerImages_BuildEnvironments_BuildEnvironmentId",
                table: "BuildWorkerImages");

            // Dropping the table also removes its unique AccountId and Name index, so that index
            // needs no separate drop here.
            migrationBuilder.DropTable(
                name: "BuildEnvironments");

            // Each of these indexes covers a BuildEnvironmentId column, so it is dropped before
            // that column below.
            migrationBuilder.DropIndex(
                name: "IX_BuildWorkerImages_BuildEnvironmentId",
                table: "BuildWorkerImages");

            migrationBuilder.DropIndex(
                name: "IX_BuildClouds_BuildEnvironmentId",
                table: "BuildClouds");

            migrationBuilder.DropIndex(
                name: "IX_BuildCaches_BuildEnvironmentId",
                table: "BuildCaches");

            migrationBuilder.DropIndex(
                name: "IX_ArtifactStorages_BuildEnvironmentId",
                table: "ArtifactStorages");

            // Columns come last, once no key or index still refers to them.
            migrationBuilder.DropColumn(
                name: "Timeout",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "BuildEnvironmentId",
                table: "BuildWorkerImages");

            migrationBuilder.DropColumn(
                name: "IsSystem",
                table: "BuildWorkerImages");

            migrationBuilder.DropColumn(
                name: "Status",
                table: "BuildWorkerImages");

            // WorkerId has no index or key in this migration, so its drop does not depend on any
            // earlier step.
            migrationBuilder.DropColumn(
                name: "WorkerId",
                table: "BuildJobs");

            migrationBuilder.DropColumn(
                name: "BuildEnvironmentId",
                table: "BuildClouds");

            migrationBuilder.DropColumn(
                name: "BuildEnvironmentId",
                table: "BuildCaches");

            // ArtifactStorages keeps the NOCASE Name column and the unique name index it gained in
            // Up; only the environment link is removed.
            migrationBuilder.DropColumn(
                name: "BuildEnvironmentId",
                table: "ArtifactStorages");

            // AllowedBuildClouds has no link to BuildEnvironments, so no dependency forces it to
            // come last.
            migrationBuilder.DropColumn(
                name: "AllowedBuildClouds",
                table: "Accounts");
        }
    }
}
