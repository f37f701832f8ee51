/*
 * Pairs a job identifier with its total, passed and failed test counts, each nullable.
 */
namespace Landedex.Models
{
    public class BuildJobTestCountersUpdatedArgs
    {
        public string JobId { get; set; }

        public int? Total { get; set; }
        public int? Passed { get; set; }
        public int? Failed { get; set; }
    }
}
