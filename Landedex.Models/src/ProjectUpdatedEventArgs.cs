/*
 * Event data carrying the updated ProjectModel in full.
 */
namespace Landedex.Models
{
    public class ProjectUpdatedEventArgs
    {
        public ProjectModel Project { get; set; }
    }
}
