/*
 * Extends the session account with the user's relation to it: owner and collaborator flags, a
 * role, and permission names.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class SessionUserAccountModel : SessionAccountModel
    {
        public bool IsOwner { get; set; }
        public bool IsCollaborator { get; set; }
        public int RoleId { get; set; }
        public string RoleName { get; set; }
        public IList<string> Permissions { get; set; }
    }
}
