/*
 * Reverses the BuildEnvironments migration by removing the BuildEnvironments table, the four
 * foreign keys and indexes that tie other tables to it, and several columns on other tables. The
 * steps run in a fixed order: constraints first, then the table, then the indexes, and the columns
 * last.
 */
using Landedex.DataAccess.SqlServer;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Landedex.DataAccess.SqlServer.Migrations
{
    public partial class BuildEnvironments : Migration
    {
        /// <summary>
        /// EF Core runs Down when the database is rolled back to a migration before this one.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQL Server will not drop a table that foreign keys still reference, so all four
            // constraints must go before BuildEnvironments.
            migrationBuilder.DropForeignKey(
                name: "FK_ArtifactStorages_BuildEnvironments_BuildEnvironmentId",
                table: "ArtifactStorages");

            migrationBuilder.DropForeignKey(
                name: "FK_BuildCaches_BuildEnvironments_BuildEnvironmentId",
                table: "BuildCaches");

            migrationBuilder.DropForeignKey(
                name: "FK_BuildClouds_BuildEnvironments_BuildEnvironmentId",
                table: "BuildClouds");

            migrationBuilder.DropForeignKey(
                name: "FK_BuildWorkerImages_BuildEnvironments_BuildEnvironmentId",
                table: "BuildWorkerImages");

            // Once nothing references it, the table can be dropped, and every row in it is lost.
            migrationBuilder.DropTable(
                name: "BuildEnvironments");

            // These indexes cover the BuildEnvironmentId columns, and SQL Server refuses to drop a
            // column that an index still uses.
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

            // The column drops also reach Jobs, BuildJobs and Accounts, and any values stored in
            // these columns are lost.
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

            migrationBuilder.DropColumn(
                name: "WorkerId",
                table: "BuildJobs");

            migrationBuilder.DropColumn(
                name: "BuildEnvironmentId",
                table: "BuildClouds");

            migrationBuilder.DropColumn(
                name: "BuildEnvironmentId",
                table: "BuildCaches");

            migrationBuilder.DropColumn(
                name: "BuildEnvironmentId",
                table: "ArtifactStorages");

            migrationBuilder.DropColumn(
                name: "AllowedBuildClouds",
                table: "Accounts");
        }
    }
}
