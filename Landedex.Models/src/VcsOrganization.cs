/*
 * An organization with a numeric id, a name, an avatar URL and its list of VcsTeam.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class VcsOrganization
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string AvatarUrl { get; set; }
        public IList<VcsTeam> Teams { get; set; }
    }
}
