/*
 * Request body that sends a batch of test results for one job.
 */
using System.Collections.Generic;

namespace Landedex.BuildAgent.Models
{
    public class UpdateBuildJobTestBatchRequest
    {
        public string JobId { get; set; }
        public IList<BuildJobTestModel> Tests { get; set; }
    }
}
