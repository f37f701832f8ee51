/*
 * Pairs a job identifier with the list of tests it carries.
 */
using System.Collections.Generic;

namespace Landedex.Models;

public class BuildJobTestEventArgs
{
    public string JobId { get; set; }

    public IList<BuildJobTestModel> Tests { get; set; }
}
