using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Landedex.DataAccess;
using Landedex.Entities;

namespace Landedex.DataAccess.PostgreSQL.Migrations
{
    public partial class Initial : Migration
    {
        /// <summary>
        /// Undoes the initial schema. Tables are dropped leaf-first, so each table goes only after
        /// every table whose foreign keys point at it; moving a DropTable above a table that still
        /// references it makes PostgreSQL reject the drop.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Accounts, Projects, Builds and BuildWorkerImages reference each other in a cycle, so
            // no drop order among them works while these keys exist. Removing these three
            // constraints first breaks the cycle.
            migrationBuilder.DropForeignKey(
                name: "FK_BuildWorkerImages_Accounts_AccountId",
                table: "BuildWorkerImages");

            migrationBuilder.DropForeignKey(
                name: "FK_Projects_Accounts_AccountId",
                table: "Projects");

            // Projects points at Builds through CurrentBuildId while Builds is dropped before
            // Projects, so this key has to go before the Builds drop further down.
            migrationBuilder.DropForeignKey(
                name: "FK_Projects_Builds_CurrentBuildId",
                table: "Projects");

            // The first group holds only dependent tables that nothing else references, so their
            // order among themselves does not matter.
            migrationBuilder.DropTable(
                name: "AccountQueuedJobs");

            migrationBuilder.DropTable(
                name: "AccountRetentionPolicies");

            migrationBuilder.DropTable(
                name: "AccountUsers");

            migrationBuilder.DropTable(
                name: "ArtifactStorageSettings");

            migrationBuilder.DropTable(
                name: "BlacklistedIPs");

            migrationBuilder.DropTable(
                name: "BuildCacheSettings");

            migrationBuilder.DropTable(
                name: "BuildCloudGroups");

            migrationBuilder.DropTable(
                name: "BuildCloudJobs");

            migrationBuilder.DropTable(
                name: "BuildCloudSettings");

            migrationBuilder.DropTable(
                name: "BuildConfigurations");

            migrationBuilder.DropTable(
                name: "BuildJobCompilationMessages");

            migrationBuilder.DropTable(
                name: "BuildJobPerformanceCounters");

            migrationBuilder.DropTable(
                name: "BuildJobTests");

            migrationBuilder.DropTable(
                name: "BuildMessages");

            migrationBuilder.DropTable(
                name: "DeploymentEnvironmentAccessRights");

            migrationBuilder.DropTable(
                name: "DeploymentEnvironmentProjects");

            migrationBuilder.DropTable(
                name: "DeploymentEnvironmentSettings");

            migrationBuilder.DropTable(
                name: "DeploymentEnvironmentTags");

            migrationBuilder.DropTable(
                name: "DeploymentJobs");

            migrationBuilder.DropTable(
                name: "DeploymentMessages");

            migrationBuilder.DropTable(
                name: "DeploymentSettings");

            migrationBuilder.DropTable(
                name: "EventLog");

            migrationBuilder.DropTable(
                name: "FreeEmails");

            migrationBuilder.DropTable(
                name: "GitHubAppInstallations");

            migrationBuilder.DropTable(
                name: "GitHubMarketplacePurchases");

            migrationBuilder.DropTable(
                name: "JobMessages");

            migrationBuilder.DropTable(
                name: "Newsletters");

            migrationBuilder.DropTable(
                name: "NuGetFeedPackages");

            migrationBuilder.DropTable(
                name: "PlanUpgrades");

            migrationBuilder.DropTable(
                name: "ProjectAccessRights");

            migrationBuilder.DropTable(
                name: "ProjectDeployKeys");

            migrationBuilder.DropTable(
                name: "ProjectRetentionPolicies");

            migrationBuilder.DropTable(
                name: "ProjectTags");

            migrationBuilder.DropTable(
                name: "QueueMessages");

            migrationBuilder.DropTable(
                name: "Schedules");

            migrationBuilder.DropTable(
                name: "ServerActivations");

            migrationBuilder.DropTable(
                name: "SpamEmails");

            migrationBuilder.DropTable(
                name: "SystemSettings");

            migrationBuilder.DropTable(
                name: "UserInvitations");

            // From here on each table is still referenced until the tables above it are gone, so
            // the order of this tail carries the dependency rules.
            migrationBuilder.DropTable(
                name: "GitHubTeams");

            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "BuildCaches");

            migrationBuilder.DropTable(
                name: "BuildClouds");

            migrationBuilder.DropTable(
                name: "Deployments");

            migrationBuilder.DropTable(
                name: "NuGetFeeds");

            migrationBuilder.DropTable(
                name: "NuGetPackages");

            migrationBuilder.DropTable(
                name: "Roles");

            migrationBuilder.DropTable(
                name: "DeploymentEnvironments");

            migrationBuilder.DropTable(
                name: "Artifacts");

            migrationBuilder.DropTable(
                name: "ArtifactStorages");

            migrationBuilder.DropTable(
                name: "BuildJobs");

            migrationBuilder.DropTable(
                name: "Jobs");

            // Accounts can be dropped ahead of BuildWorkerImages and Projects only because their
            // foreign keys to Accounts were removed at the top.
            migrationBuilder.DropTable(
                name: "Accounts");

            migrationBuilder.DropTable(
                name: "Plans");

            migrationBuilder.DropTable(
                name: "BuildWorkerImages");

            // Builds is dropped before BuildBranches, BuildPullRequests and BuildTags, which are
            // kept until after it.
            migrationBuilder.DropTable(
                name: "Builds");

            migrationBuilder.DropTable(
                name: "BuildBranches");

            migrationBuilder.DropTable(
                name: "BuildPullRequests");

            migrationBuilder.DropTable(
                name: "BuildTags");

            // Projects goes last because other tables reference it; its key to Builds was already
            // removed at the start.
            migrationBuilder.DropTable(
                name: "Projects");
        }
    }
}
