/*
 * Event payload that carries a build identifier and the list of job models added to that build.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class BuildJobsAddedEventArgs
    {
        public int BuildId { get; set; }
        public IList<BuildJobModel> Jobs { get; set; }
    }
}
