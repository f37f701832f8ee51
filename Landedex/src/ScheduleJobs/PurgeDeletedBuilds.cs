/*
 * Permanently deletes every build flagged as deleted. It first pages through the repository and
 * collects all flagged build ids in BuildId order. It then loads each build and passes it to the
 * deletion service. A failure on one build is traced, and processing moves on to the next build.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;
using Build = Landedex.Entities.Build;

namespace Landedex.ScheduleJobs
{
    public class PurgeDeletedBuilds : IScheduleJob
    {
        /// <summary>
        /// Used when the parameters have no buildsPageSize entry.
        /// </summary>
        public const int BUILDS_PAGE_SIZE = 1000;

        IBuildRepository buildRepository;
        IDeletionService deletionService;

        public PurgeDeletedBuilds(IBuildRepository buildRepository, IDeletionService deletionService)
        {
            this.buildRepository = buildRepository;
            this.deletionService = deletionService;
        }

        public async Task Run(int scheduleId, int runId, IDictionary<string, object> parameters, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("PurgeDeletedBuilds - Started");

            // A page size of 0 makes the first page empty, so no ids are collected and nothing is
            // deleted.
            int buildsPageSize = BUILDS_PAGE_SIZE;

            if (parameters != null && parameters.ContainsKey("buildsPageSize"))
            {
                buildsPageSize = Convert.ToInt32(parameters["buildsPageSize"]);
            }

            int totalBuilds = 0;
            int buildCounter = 0;
            var started = DateTime.UtcNow;
            int pageNumber = 0;

            // fetch IDs of all deleted builds
            Trace.TraceInformation("PurgeDeletedBuilds - fetch IDs of deleted builds");

            List<int> buildIds = new List<int>();
            int count;
            do
            {
                // The post-increment makes the first query skip 0 rows. Example with page size
                // 1000 and 2500 deleted builds: pages of 1000, 1000, 500 and 0 ids, so four
                // queries run.
                var currentPage = buildRepository.GetAll().Where(b => b.IsDeleted == true).OrderBy(b => b.BuildId).Skip(pageNumber++ * buildsPageSize).Take(buildsPageSize).Select(b => b.BuildId).ToList();

                buildIds.AddRange(currentPage);

                count = currentPage.Count;
            }
            while (count > 0);

            totalBuilds = buildIds.Count;

            Trace.TraceInformation("PurgeDeletedBuilds - found {0} deleted builds in {1} seconds", totalBuilds, (DateTime.UtcNow - started).TotalSeconds);

            foreach (var buildId in buildIds)
            {
                buildCounter++;

                try
                {
                    Trace.TraceInformation("PurgeDeletedBuilds [{0} of {1}]: {2}", buildCounter, totalBuilds, buildId);

                    // The build is fetched again by id because only ids were kept during paging.
                    var build = buildRepository.Get(b => b.BuildId == buildId);

                    // delete this build
                    await this.deletionService.DeleteBuild(build, true);
                }
                catch (Exception ex)
                {
                    // Errors are logged at information level and do not stop the loop.
                    Trace.TraceInformation("Purge deleted builds - Error deleting build {0}: {1}", buildId, ex.ToString());
                }
            }

            // The count reported here is the number of ids found, taken before the loop, not the
            // number of builds whose deletion succeeded.
            Trace.TraceInformation("PurgeDeletedBuilds finished in {0} seconds: {1} builds deleted", (DateTime.UtcNow - started).TotalSeconds, totalBuilds);
        }
    }
}
