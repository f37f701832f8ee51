/*
 * Describes a team by integer id and name, linked to its VcsOrganization.
 */
namespace Landedex.Models
{
    public class VcsTeam
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public VcsOrganization Organization { get; set; }
    }
}
