/*
 * Deletes old artifacts in repeated repository calls, waiting between calls, until a call deletes
 * fewer than batchSize records, maxBatches is reached, or cancellation is seen. Each default can
 * be overridden through the schedule parameters, and each batch's result or error goes to the
 * event log.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;

namespace Landedex.ScheduleJobs
{
    public class DeleteOldArtifacts : IScheduleJob
    {
        private IArtifactRepository artifactRepository;
        private IEventLogService eventLog;

        private readonly int DEFAULT_BATCH_SIZE = 1000;
        private readonly int DEFAULT_AGE_MONTHS = 6;
        private readonly int DEFAULT_BATCH_INTERVAL_SECONDS = 1;
        /// <summary>
        /// A value of -1 means no batch limit. Any parameter value equal to it also disables the
        /// limit.
        /// </summary>
        private readonly int MAX_BATCHES = -1; // Unlimited

        public DeleteOldArtifacts(IArtifactRepository artifactRepository, IEventLogService eventLog)
        {
            this.artifactRepository = artifactRepository;
            this.eventLog = eventLog;
        }

        public async Task Run(int scheduleId, int runId, IDictionary<string, object> parameters, CancellationToken cancellationToken)
        {
            var maxAgeMonths = DEFAULT_AGE_MONTHS;
            // Parameters may be null or omit a key. Values go through Convert.ToInt32, so numeric
            // strings and boxed numbers are both accepted.
            if (parameters != null && parameters.ContainsKey("maxAgeMonths"))
            {
                maxAgeMonths = System.Convert.ToInt32(parameters["maxAgeMonths"]);
            }

            var batchIntervalSeconds = DEFAULT_BATCH_INTERVAL_SECONDS;
            if (parameters != null && parameters.ContainsKey("batchIntervalSeconds"))
            {
                batchIntervalSeconds = System.Convert.ToInt32(parameters["batchIntervalSeconds"]);
            }

            var batchSize = DEFAULT_BATCH_SIZE;
            if (parameters != null && parameters.ContainsKey("batchSize"))
            {
                batchSize = System.Convert.ToInt32(parameters["batchSize"]);
            }

            var maxBatches = MAX_BATCHES;
            if (parameters != null && parameters.ContainsKey("maxBatches"))
            {
                maxBatches = System.Convert.ToInt32(parameters["maxBatches"]);
            }

            // Counting starts at 1, so with maxBatches 3 the loop stops right after the third
            // batch.
            var batchCount = 1;
            while (true)
            {
                var eventsCount = 0;

                try
                {
                    var startTime = System.DateTime.UtcNow;

                    eventsCount = artifactRepository.DeleteOldArtifacts(maxAgeMonths);

                    eventLog.Info(EventLogSource.ScheduleJob, scheduleId, $"[{runId}] Batch {batchCount} completed in {System.DateTime.UtcNow - startTime}", $"Records processed: {eventsCount}");
                }
                catch (System.Exception exc)
                {
                    eventLog.Error(EventLogSource.ScheduleJob, scheduleId, $"[{runId}] Error running batch {batchCount}", exc.ToString());
                }

                // batchSize is compared only with the count the repository returns. With 1000, a
                // batch deleting 1000 triggers another run, while 999 stops.
                if (eventsCount < batchSize || (maxBatches != MAX_BATCHES && batchCount >= maxBatches))
                {
                    break;
                }

                // Cancellation is checked only between batches. The delay below does not take the
                // token, so a cancel during the wait is noticed after the next batch.
                if (cancellationToken.IsCancellationRequested)
                {
                    eventLog.Warning(EventLogSource.ScheduleJob, scheduleId, $"[{runId}] Schedule has been cancelled");
                    break;
                }

                await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(batchIntervalSeconds));

                batchCount++;
            }
        }
    }
}
