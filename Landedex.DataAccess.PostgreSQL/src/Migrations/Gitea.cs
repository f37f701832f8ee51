/*
 * Up adds a nullable GiteaAuthorizationJson column to the Accounts table and Down drops it;
 * BuildTargetModel in the same partial class lists that column among the Account properties.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace Landedex.DataAccess.PostgreSQL.Migrations
{
    public partial class Gitea : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing account rows get null and need no default value.
            migrationBuilder.AddColumn<string>(
                name: "GiteaAuthorizationJson",
                table: "Accounts",
                nullable: true)
                .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.None);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored authorization data, and a later Up brings
            // the column back empty.
            migrationBuilder.DropColumn(
                name: "GiteaAuthorizationJson",
                table: "Accounts");
        }
    }
}
