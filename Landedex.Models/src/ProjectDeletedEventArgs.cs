/*
 * Event data carrying only the deleted project's id, not the full model.
 */
namespace Landedex.Models
{
    public class ProjectDeletedEventArgs
    {
        public int ProjectId { get; set; }
    }
}
