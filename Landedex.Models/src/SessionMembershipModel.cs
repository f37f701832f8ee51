/*
 * Data holder tying a user to an account, with an owner flag and a role id and name.
 */
namespace Landedex.Models
{
    public class SessionMembershipModel
    {
        public int UserId { get; set; }
        public int AccountId { get; set; }
        public bool IsOwner { get; set; }
        public int RoleId { get; set; }
        public string RoleName { get; set; }        
    }
}
