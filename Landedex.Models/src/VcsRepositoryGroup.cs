/*
 * Groups repositories under a name, avatar URL and group type; the repository list is null until
 * assigned.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class VcsRepositoryGroup
    {
        public string Name { get; set; }
        public string AvatarUrl { get; set; }
        public string GroupType { get; set; }
        public IList<VcsRepository> Repositories { get; set; }
    }
}
