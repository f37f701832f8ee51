using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

namespace Landedex.DataAccess.SqlServer.Migrations;

public partial class Initial : Migration
{
    private sealed partial class TableConstraints
    {
        internal void ConfigurePlanUpgradesTable(CreateTableBuilder<global::PlanUpgradeColumns<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>> table)
        {
            table.PrimaryKey("PK_PlanUpgrades", x => new { x.PlanId, x.UpgradePlanId });
            table.ForeignKey("FK_PlanUpgrades_Plans_PlanId", x => x.PlanId, "Plans", "PlanId", null, ReferentialAction.NoAction, ReferentialAction.Cascade);
            table.ForeignKey("FK_PlanUpgrades_Plans_UpgradePlanId", x => x.UpgradePlanId, "Plans", "PlanId", null, ReferentialAction.NoAction, ReferentialAction.Restrict);
        }
        internal void ConfigureDeploymentEnvironmentAccessRightsTable(CreateTableBuilder<global::DeploymentEnvironmentAccessRightColumns<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>> table)
        {
            table.PrimaryKey("PK_DeploymentEnvironmentAccessRights", x => new { x.DeploymentEnvironmentId, x.RoleId, x.RightName });
            table.ForeignKey("FK_DeploymentEnvironmentAccessRights_DeploymentEnvironments_DeploymentEnvironmentId", x => x.DeploymentEnvironmentId, "DeploymentEnvironments", "DeploymentEnvironmentId", null, ReferentialAction.NoAction, ReferentialAction.Cascade);
            table.ForeignKey("FK_DeploymentEnvironmentAccessRights_Roles_RoleId", x => x.RoleId, "Roles", "RoleId", null, ReferentialAction.NoAction, ReferentialAction.Restrict);
        }
        internal void ConfigureDeploymentEnvironmentProjectsTable(CreateTableBuilder<global::DeploymentEnvironmentProjectColumns<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>> table)
        {
            table.PrimaryKey("PK_DeploymentEnvironmentProjects", x => new { x.DeploymentEnvironmentId, x.ProjectId });
            table.ForeignKey("FK_DeploymentEnvironmentProjects_DeploymentEnvironments_DeploymentEnvironmentId", x => x.DeploymentEnvironmentId, "DeploymentEnvironments", "DeploymentEnvironmentId", null, ReferentialAction.NoAction, ReferentialAction.Cascade);
            table.ForeignKey("FK_DeploymentEnvironmentProjects_Projects_ProjectId", x => x.ProjectId, "Projects", "ProjectId", null, ReferentialAction.NoAction, ReferentialAction.Restrict);
        }
    }
}
