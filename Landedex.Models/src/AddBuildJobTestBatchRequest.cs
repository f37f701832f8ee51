/*
 * Pairs a job identifier with a list of test models, sent together.
 */
using System.Collections.Generic;

namespace Landedex.Models;

public class AddBuildJobTestBatchRequest
{
    public string JobId { get; set; }

    public IList<BuildJobTestModel> Tests { get; set; }
}
