/*
 * String constants for deployment environment access rights; each value matches its constant's
 * name.
 */
namespace Landedex.Models
{
    public class DeploymentEnvironmentAccessRight
    {
        public const string View = "View";
        public const string Deploy = "Deploy";
        public const string Update = "Update";
        public const string Delete = "Delete";       
    }
}
