/*
 * Pairs a job identifier with a list of test models to update.
 */
using System.Collections.Generic;

namespace Landedex.Models;

public class UpdateBuildJobTestBatchRequest
{
    public string JobId { get; set; }

    public IList<BuildJobTestModel> Tests { get; set; }
}
