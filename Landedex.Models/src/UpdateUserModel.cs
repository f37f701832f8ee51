/*
 * User update: the user together with a list of roles.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class UpdateUserModel
    {
        public UserModel User { get; set; }
        public IList<RoleModel> Roles { get; set; }
    }
}
