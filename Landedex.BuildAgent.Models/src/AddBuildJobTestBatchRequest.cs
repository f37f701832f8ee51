/*
 * Groups a list of BuildJobTestModel items under the id of the job they belong to.
 */
using System.Collections.Generic;

namespace Landedex.BuildAgent.Models
{
    public class AddBuildJobTestBatchRequest
    {
        public string JobId { get; set; }
        /// <summary>
        /// No constructor sets this list, so it stays null until assigned.
        /// </summary>
        public IList<BuildJobTestModel> Tests { get; set; }
    }
}
