/*
 * Pairs a job identifier with a single test model; the one-test form of the batch request.
 */
namespace Landedex.Models
{
    public class AddBuildJobTestRequest
    {
        public string JobId { get; set; }

        public BuildJobTestModel Test { get; set; }
    }
}
