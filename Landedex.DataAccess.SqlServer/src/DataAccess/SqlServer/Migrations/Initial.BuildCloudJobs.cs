/*
 * Creates the BuildCloudJobs table as one step of the Initial migration's Up, keyed by worker,
 * build cloud and job together, with optional links to an artifact storage and a build cache.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Landedex.DataAccess.SqlServer.Migrations
{
    public  partial class Initial : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "BuildCloudJobs",
                columns: table => new
                {
                    WorkerId = table.Column<Guid>(nullable: false),
                    BuildCloudId = table.Column<Guid>(nullable: false),
                    JobId = table.Column<Guid>(nullable: false),
                    ArtifactStorageId = table.Column<Guid>(nullable: true),
                    BuildCacheId = table.Column<Guid>(nullable: true)
                },
                constraints: table =>
                {
                    // The key spans three columns, so one JobId may appear in several rows as long
                    // as its worker or build cloud differs.
                    table.PrimaryKey("PK_BuildCloudJobs", x => new { x.WorkerId, x.BuildCloudId, x.JobId });
                    // The column is nullable, so a job may have no artifact storage; Restrict
                    // makes deleting a referenced ArtifactStorages row fail.
                    table.ForeignKey(
                        name: "FK_BuildCloudJobs_ArtifactStorages_ArtifactStorageId",
                        column: x => x.ArtifactStorageId,
                        principalTable: "ArtifactStorages",
                        principalColumn: "ArtifactStorageId",
                        onDelete: ReferentialAction.Restrict);
                    // Same rule for build caches: optional, and a referenced BuildCaches row
                    // cannot be deleted.
                    table.ForeignKey(
                        name: "FK_BuildCloudJobs_BuildCaches_BuildCacheId",
                        column: x => x.BuildCacheId,
                        principalTable: "BuildCaches",
                        principalColumn: "BuildCacheId",
                        onDelete: ReferentialAction.Restrict);
                });
        }
    }
}
