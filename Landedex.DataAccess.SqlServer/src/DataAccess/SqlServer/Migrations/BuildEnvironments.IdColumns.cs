/*
 * Defines an Entity Framework Core migration that creates the BuildEnvironments table in the
 * landedex schema on Up and removes it on Down, so the two methods undo each other.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Landedex.DataAccess.SqlServer.Migrations
{
	[DbContext(typeof(SqlServerLandedexDatabaseContext))]
	[Migration("20200331201022_BuildEnvironments")]
	public partial class BuildEnvironments : Migration
	{
		public BuildEnvironments()
		{
		}

		#region Methods

		protected override void Down(MigrationBuilder migrationBuilder)
		{
			// Rolling back drops the whole table, so every stored build environment row is lost.
			migrationBuilder.DropTable(
				schema: "landedex",
				name: "BuildEnvironments");
		}

		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// Id and Name are required strings of up to 100 characters; RecID is an identity
			// column that starts at 1 and increments by 1.
			migrationBuilder.CreateTable(
				"BuildEnvironments",
				schema: "landedex",
				columns: table => new
				         {
					         Id = table.Column<string>("VARCHAR(100)", maxLength: 100, nullable: false),
					         CreatedDate = table.Column<DateTimeOffset>("DATETIMEOFFSET(7)", precision: 7,
						         nullable: false),
					         LastUpdatedDate = table.Column<DateTimeOffset>("DATETIMEOFFSET(7)", precision: 7,
						         nullable: false),
					         Name = table.Column<string>("VARCHAR(100)", maxLength: 100, nullable: false),
					         RecID = table.Column<int>("INT", nullable: false)
						         .Annotation("SqlServer:Identity", "1, 1")
				         },
				constraints: table =>
				{
					// The key is RecID rather than Id, so this migration puts no uniqueness rule
					// on Id.
					table.PrimaryKey("PK_BuildEnvironments", x => x.RecID);
				});
		}

		#endregion
	}
}
