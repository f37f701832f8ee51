/*
 * Event data carrying the added ProjectModel in full.
 */
namespace Landedex.Models
{
    public class ProjectAddedEventArgs
    {
        public ProjectModel Project { get; set; }
    }
}
