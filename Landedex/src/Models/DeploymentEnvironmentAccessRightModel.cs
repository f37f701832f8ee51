/*
 * Holds one access-right entry as an IAccessRight: a role id, a right name, and whether it is
 * allowed.
 */
using Landedex.Entities;

namespace Landedex.Models
{
    public class DeploymentEnvironmentAccessRightModel : IAccessRight
    {
        public int RoleId { get; set; }
        public string RightName { get; set; }
        public bool Allowed { get; set; }
    }
}
