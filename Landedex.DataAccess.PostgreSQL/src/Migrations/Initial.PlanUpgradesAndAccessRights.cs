/*
 * Defines three join tables for the initial schema, each as a private step of the partial Initial
 * migration that takes the caller's MigrationBuilder. Each table has a composite primary key over
 * its columns and two foreign keys. Deleting the owning row (the plan or deployment environment)
 * removes its join rows, while deleting the other referenced row is refused as long as join rows
 * point to it. The Plans, DeploymentEnvironments, Roles and Projects tables must already be
 * created before these steps run, because the foreign keys reference them.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations.Internal;
using Landedex.DataAccess.PostgreSQL;

#pragma warning disable CS8605 // Unboxing a possibly null value.

namespace Landedex.DataAccess.PostgreSQL.Migrations
{
#pragma warning disable CA1707
#pragma warning restore CA1707
    public partial class Initial : Migration
#pragma warning restore CS8605 // Unboxing a possibly null value.
    {
        #region Migration steps for up
        /// <summary>
        /// Builds a self-referencing many-to-many link on Plans, recording which plans a plan can
        /// be upgraded to.
        /// </summary>
        private void CreatePlanUpgradesTable(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "PlanUpgrades",
                columns: table => new
                {
                    PlanId = table.Column<int>(nullable: false),
                    UpgradePlanId = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stops the same upgrade pair being stored twice, and it
                    // lets one plan list several targets.
                    table.PrimaryKey("PK_PlanUpgrades", x => new { x.PlanId, x.UpgradePlanId });
                    // With the row (1, 2), deleting plan 1 cascades and removes the row.
                    table.ForeignKey(
                        name: "FK_PlanUpgrades_Plans_PlanId",
                        column: x => x.PlanId,
                        principalTable: "Plans",
                        principalColumn: "PlanId",
                        onDelete: ReferentialAction.Cascade,
                        onUpdate: ReferentialAction.NoAction);
                    // Restrict on the target side means deleting plan 2 fails while row (1, 2)
                    // still exists. This also keeps two cascade paths from reaching the same
                    // table.
                    table.ForeignKey(
                        name: "FK_PlanUpgrades_Plans_UpgradePlanId",
                        column: x => x.UpgradePlanId,
                        principalTable: "Plans",
                        principalColumn: "PlanId",
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.NoAction);
                });
        }

        /// <summary>
        /// Grants named rights to a role within a deployment environment.
        /// </summary>
        private void CreateDeploymentEnvironmentAccessRightsTable(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "DeploymentEnvironmentAccessRights",
                columns: table => new
                {
                    DeploymentEnvironmentId = table.Column<int>(nullable: false),
                    RoleId = table.Column<int>(nullable: false),
                    RightName = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    // RightName is part of the key, so a role can hold several distinct rights per
                    // environment, but each right at most once. Inserting the same triple twice
                    // fails.
                    table.PrimaryKey("PK_DeploymentEnvironmentAccessRights", x => new { x.DeploymentEnvironmentId, x.RoleId, x.RightName });
                    table.ForeignKey(
                        name: "FK_DeploymentEnvironmentAccessRights_DeploymentEnvironments_De~",
                        column: x => x.DeploymentEnvironmentId,
                        principalTable: "DeploymentEnvironments",
                        principalColumn: "DeploymentEnvironmentId",
                        onDelete: ReferentialAction.Cascade,
                        onUpdate: ReferentialAction.NoAction);
                    // A role cannot be deleted while any environment still grants it a right.
                    // Those rows must be removed first.
                    table.ForeignKey(
                        name: "FK_DeploymentEnvironmentAccessRights_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "RoleId",
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.NoAction);
                });
        }

        /// <summary>
        /// Links deployment environments to projects in a many-to-many relation.
        /// </summary>
        private void CreateDeploymentEnvironmentProjectsTable(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "DeploymentEnvironmentProjects",
                columns: table => new
                {
                    DeploymentEnvironmentId = table.Column<int>(nullable: false),
                    ProjectId = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // Each environment and project pair can appear only once.
                    table.PrimaryKey("PK_DeploymentEnvironmentProjects", x => new { x.DeploymentEnvironmentId, x.ProjectId });
                    table.ForeignKey(
                        name: "FK_DeploymentEnvironmentProjects_DeploymentEnvironments_Deploy~",
                        column: x => x.DeploymentEnvironmentId,
                        principalTable: "DeploymentEnvironments",
                        principalColumn: "DeploymentEnvironmentId",
                        onDelete: ReferentialAction.Cascade,
                        onUpdate: ReferentialAction.NoAction);
                    // Deleting a project is blocked while any environment still lists it. Deleting
                    // the environment instead removes the link rows through the cascade above.
                    table.ForeignKey(
                        name: "FK_DeploymentEnvironmentProjects_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "ProjectId",
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.NoAction);
                });
        }
        #endregion
    }
}
