/*
 * Event payload that carries a deployment identifier and the list of job models added to it.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class DeploymentJobsAddedEventArgs
    {
        public int DeploymentId { get; set; }

        public IList<DeploymentJobModel> Jobs { get; set; }
    }
}
