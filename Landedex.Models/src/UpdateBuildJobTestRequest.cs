/*
 * Pairs a job identifier with a single test model to update.
 */
namespace Landedex.Models
{
    public class UpdateBuildJobTestRequest
    {
        public string JobId { get; set; }

        public BuildJobTestModel Test { get; set; }
    }
}
