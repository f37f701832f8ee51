/*
 * Carries only a status string for a cancel request.
 */
namespace Landedex.Models
{
    public class CancelBuildRequest
    {
        public string Status { get; set; }
    }
}
