// The columns of the tables whose keys Initial.TableConstraints configures; CreateTable maps each
// property to the column of the same name.

public class PlanUpgradeColumns<TPlanId, TUpgradePlanId, TSortOrder>
{
    /// <summary>
    /// Each argument is stored unchanged in the get-only property of the same name, so a column set
    /// is fixed once it is built.
    /// </summary>
    public PlanUpgradeColumns(TPlanId planId, TUpgradePlanId upgradePlanId, TSortOrder sortOrder)
    {
        PlanId = planId;
        UpgradePlanId = upgradePlanId;
        SortOrder = sortOrder;
    }

    public TPlanId PlanId { get; }
    public TUpgradePlanId UpgradePlanId { get; }
    public TSortOrder SortOrder { get; }
}

/// <summary>
/// Its RightName and Allowed columns are what the environment Visible queries match, per RoleId,
/// against "View" and true or false.
/// </summary>
public class DeploymentEnvironmentAccessRightColumns<TDeploymentEnvironmentId, TRoleId, TRightName, TAllowed>
{
    public DeploymentEnvironmentAccessRightColumns(TDeploymentEnvironmentId deploymentEnvironmentId, TRoleId roleId, TRightName rightName, TAllowed allowed)
    {
        DeploymentEnvironmentId = deploymentEnvironmentId;
        RoleId = roleId;
        RightName = rightName;
        Allowed = allowed;
    }

    public TDeploymentEnvironmentId DeploymentEnvironmentId { get; }
    public TRoleId RoleId { get; }
    public TRightName RightName { get; }
    public TAllowed Allowed { get; }
}

/// <summary>
/// Rows of this table are what GetEnvironmentProjects reads to include or exclude projects for an
/// environment.
/// </summary>
public class DeploymentEnvironmentProjectColumns<TDeploymentEnvironmentId, TProjectId>
{
    public DeploymentEnvironmentProjectColumns(TDeploymentEnvironmentId deploymentEnvironmentId, TProjectId projectId)
    {
        DeploymentEnvironmentId = deploymentEnvironmentId;
        ProjectId = projectId;
    }

    public TDeploymentEnvironmentId DeploymentEnvironmentId { get; }
    public TProjectId ProjectId { get; }
}
