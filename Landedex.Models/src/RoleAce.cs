using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Access rights given to one role on a secured item; admin entries are not stored.
    /// </summary>
    public class RoleAce
    {
        public int RoleId { get; set; }
        public bool IsAdmin { get; set; }
        public IList<AceAccessRight> AccessRights { get; set; }
    }
}
