/*
 * Holds whether the role with RoleId is allowed the right named RightName, as an IAccessRight.
 */
using Landedex.Entities;

namespace Landedex.Models
{
    public class ProjectAccessRightModel : IAccessRight
    {
        public int RoleId { get; set; }
        public string RightName { get; set; }
        public bool Allowed { get; set; }
    }
}
