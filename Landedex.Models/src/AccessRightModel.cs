/*
 * Records whether one named right is allowed for one role.
 */
namespace Landedex.Models
{
    public class AccessRightModel
    {
        public int RoleId { get; set; }
        public string RightName { get; set; }
        public bool Allowed { get; set; }
    }
}
