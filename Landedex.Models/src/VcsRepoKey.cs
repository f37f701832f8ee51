/*
 * Holds a repository key record with an integer id, key text and title.
 */
namespace Landedex.Models
{
    public class VcsRepoKey
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Title { get; set; }
    }
}
