/*
 * String constants naming the access rights on a deployment environment.
 */
namespace Landedex.Models;

public class DeploymentEnvironmentAccessRights
{
    public const string View = "View";
    public const string Deploy = "Deploy";
    public const string Update = "Update";
    public const string Delete = "Delete";
}
