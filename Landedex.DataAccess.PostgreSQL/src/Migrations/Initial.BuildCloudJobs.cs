/*
 * Creates the BuildCloudJobs table within the Initial migration's Up step. Its text columns are
 * capped at 100 characters, and its numeric and Guid fields beyond the key and instance id may be
 * null. Each row can point to an artifact storage and a build cache.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Landedex.DataAccess.PostgreSQL.Migrations
{
	[DbContext(typeof(PostgreSQLLandedexDatabaseContext))]
	[Migration("20190428034027_Initial")]
	public partial class Initial : Migration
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
					BuildInstanceId = table.Column<Guid>(nullable: false),
					ImageName = table.Column<string>(maxLength: 100, nullable: false),
					Platform = table.Column<string>(maxLength: 100, nullable: false),
					Status = table.Column<string>(maxLength: 100, nullable: false),
					Host = table.Column<string>(maxLength: 100, nullable: false),
					FailureReason = table.Column<int>(nullable: true),
					GitHubIntegrationMode = table.Column<int>(nullable: true),
					ArtifactStorageSize = table.Column<long>(nullable: true),
					Hardware = table.Column<int>(nullable: true),
					ArtifactStorageId = table.Column<Guid>(nullable: true),
					BuildCacheId = table.Column<Guid>(nullable: true)
				},
				constraints: table =>
				{
					// The key is the three columns together, so one JobId may repeat under
					// different WorkerId and BuildCloudId pairs, but inserting an existing triple
					// fails.
					table.PrimaryKey("PK_BuildCloudJobs", x => new {x.WorkerId, x.BuildCloudId, x.JobId});
					// Restrict makes deleting a still-referenced ArtifactStorages row fail, and a
					// null ArtifactStorageId references nothing; ArtifactStorages must already
					// exist when this runs.
					table.ForeignKey(
						name: "FK_BuildCloudJobs_ArtifactStorages_ArtifactStorageId",
						column: x => x.ArtifactStorageId,
						principalTable: "ArtifactStorages",
						principalColumn: "ArtifactStorageId",
						onDelete: ReferentialAction.Restrict);
					// Same rules apply to BuildCaches.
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
