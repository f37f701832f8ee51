/*
 * Summarizes a build for deployment: version, message, branch, optional pull request, finish time
 * and the jobs it holds.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class BuildDeploymentModel
    {
        public int BuildId { get; set; }

        public string Version { get; set; }

        public string Message { get; set; }

        public string Branch { get; set; }

        public string PullRequestId { get; set; }

        public DateTimeOffset? Finished { get; set; }

        public IList<BuildJobModel> Jobs { get; set; }

        /// <summary>
        /// This nested type shadows the top-level BuildJobModel, so Jobs holds only JobId and Name,
        /// not the full job record.
        /// </summary>
        public class BuildJobModel
        {

            public string JobId { get; set; }

            public string Name { get; set; }
        }
    }
}
