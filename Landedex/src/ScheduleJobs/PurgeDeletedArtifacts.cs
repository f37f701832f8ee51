/*
 * Deletes old deleted-artifact records in batches and removes their stored files. Each pass asks
 * the artifact repository for up to batchSize records, warns about records that have no storage
 * id, and starts one delete per file on the storage service chosen by each record's storage id.
 * All of a batch's deletes share one timeout. The loop stops on a short batch, on the batch cap,
 * on cancellation, or on the first error when aborting is enabled, and waits between batches.
 */
using System;
using System.Collections.Generic;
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
    public class PurgeDeletedArtifacts : IScheduleJob
    {
        /// <summary>
        /// Injected through the constructor and only read afterwards.
        /// </summary>
        IArtifactRepository artifactRepository;
        IArtifactStorageConfigurationService artifactStorageConfigurationService;
        IEventLogService eventLog;

        readonly int DEFAULT_BATCH_SIZE = 1000;
        readonly int DEFAULT_AGE_MONTHS = 7;

        readonly int DEFAULT_BATCH_INTERVAL_MILLISECONDS = 1000;

        readonly int DEFAULT_DELETE_TIMEOUT_SECONDS = 10;

        /// <summary>
        /// -1 means no cap on batch count; the loop then runs until a batch comes back short.
        /// </summary>
        readonly int MAX_BATCHES = -1;


        public PurgeDeletedArtifacts(IArtifactRepository artifactRepository, IArtifactStorageConfigurationService artifactStorageConfigurationService, IEventLogService eventLog)
        {
            this.artifactRepository = artifactRepository;
            this.artifactStorageConfigurationService = artifactStorageConfigurationService;
            this.eventLog = eventLog;
        }


        /// <summary>
        /// Each setting is taken from parameters when its key is present and is otherwise left at
        /// its default; a null dictionary means defaults for all. Convert throws on a value it
        /// cannot convert, and that exception leaves Run before the loop starts.
        /// </summary>
        public async Task Run(int scheduleId, int runId, IDictionary<string, object> parameters, CancellationToken cancellationToken)
        {
            int maxAgeMonths = DEFAULT_AGE_MONTHS;
            if (parameters != null && parameters.ContainsKey("maxAgeMonths"))
            {
                maxAgeMonths = Convert.ToInt32(parameters["maxAgeMonths"]);
            }

            int batchIntervalMilliseconds = DEFAULT_BATCH_INTERVAL_MILLISECONDS;
            if (parameters != null && parameters.ContainsKey("batchIntervalMilliseconds"))
            {
                batchIntervalMilliseconds = Convert.ToInt32(parameters["batchIntervalMilliseconds"]);
            }

            int deleteTimeoutSeconds = DEFAULT_DELETE_TIMEOUT_SECONDS;
            if (parameters != null && parameters.ContainsKey("deleteTimeoutSeconds"))
            {
                deleteTimeoutSeconds = Convert.ToInt32(parameters["deleteTimeoutSeconds"]);
            }

            int batchSize = DEFAULT_BATCH_SIZE;
            if (parameters != null && parameters.ContainsKey("batchSize"))
            {
                batchSize = Convert.ToInt32(parameters["batchSize"]);
            }

            int maxBatches = MAX_BATCHES;
            if (parameters != null && parameters.ContainsKey("maxBatches"))
            {
                maxBatches = Convert.ToInt32(parameters["maxBatches"]);
            }

            bool purgeArtifacts = true;
            if (parameters != null && parameters.ContainsKey("purgeArtifacts"))
            {
                purgeArtifacts = Convert.ToBoolean(parameters["purgeArtifacts"]);
            }

            bool abortOnErrors = true;
            if (parameters != null && parameters.ContainsKey("abortOnErrors"))
            {
                abortOnErrors = Convert.ToBoolean(parameters["abortOnErrors"]);
            }

            // Starts at 1, so the batch-cap check means at most maxBatches batches, for example
            // exactly 3 when maxBatches is 3.
            int batchCount = 1;

            while (true)
            {
                // Reset before each try, so a batch whose repository call throws keeps 0 here;
                // with abortOnErrors off, the size check then ends the loop anyway.
                int recordsProcessed = 0;

                try
                {
                    var start = DateTime.UtcNow;
                    // The repository receives the negation of purgeArtifacts as its third
                    // argument.
                    var artifacts = artifactRepository.PurgeDeletedArtifacts(maxAgeMonths, batchSize, !purgeArtifacts);
                    recordsProcessed = artifacts.Count();

                    // log warning if there are records without ArtifactStorageId
                    var artifactsWithoutStorageId = artifacts.Where(a => !a.ArtifactStorageId.HasValue);
                    if (artifactsWithoutStorageId.Count() > 0)
                    {
                        string artifactPaths = String.Join("\n", artifactsWithoutStorageId.Select(a => a.ArtifactsStoragePath + "/" + a.FileName));
                        // These records still count toward recordsProcessed, but no file delete is
                        // started for them.
                        eventLog.Warning(EventLogSource.BackgroundJobs, scheduleId, $"Artifact records without ArtifactStorageId: {artifactsWithoutStorageId.Count()}", artifactPaths);
                    }

                    // create timeout for deletion tasks
                    var cts = new CancellationTokenSource(TimeSpan.FromSeconds(deleteTimeoutSeconds));

                    // collect deletion tasks
                    var deleteTasks = new List<Task>();

                    // group artifacts records by ArtifactStorageId
                    foreach (var group in artifacts.Where(a=>a.ArtifactStorageId.HasValue).GroupBy(a=>a.ArtifactStorageId.Value))
                    {
                        // One storage service per distinct storage id, shared by every delete in
                        // that group.
                        var artifactStorage = artifactStorageConfigurationService.GetStorageService(group.Key);

                        deleteTasks.AddRange(group.Select(s => artifactStorage.DeleteFileAsync(artifactStorage.Combine(s.ArtifactsStoragePath, s.FileName), cts.Token)));
                    }

                    try
                    {
                        // WhenAll throws if any delete faulted or was cancelled by the shared
                        // timeout. The finally block logs first, and the exception then reaches
                        // the outer catch as a batch error.
                        await Task.WhenAll(deleteTasks);
                    }
                    finally
                    {
                        // IsCompleted is also true for faulted and cancelled tasks, so this count
                        // includes failures.
                        var completedTasksCount = deleteTasks.Count(t => t.IsCompleted);
                        var failedTasks = deleteTasks.Where(t => t.IsFaulted);
                        // The list starts with a newline so the messages begin on their own lines
                        // in the details; with no failures it adds only that newline.
                        var faultedTasksMessages = "\n" + String.Join("\n", failedTasks.Select(t => t.Exception.InnerException?.Message + ": " + t.Exception.InnerException?.InnerException?.Message));

                        string message = $"[{runId}] Batch {batchCount} completed in {DateTime.UtcNow - start}";
                        string details = $"Records processed: {recordsProcessed}\nCompleted tasks: {completedTasksCount}\nFailed tasks: {failedTasks.Count()}{faultedTasksMessages}";

                        if(failedTasks.Count() > 0)
                        {
                            eventLog.Warning(EventLogSource.BackgroundJobs, scheduleId, message, details);
                        }
                        else
                        {
                            eventLog.Info(EventLogSource.BackgroundJobs, scheduleId, message, details);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // log message and exit the loop if AbortOnError is true

                    eventLog.Error(EventLogSource.BackgroundJobs, scheduleId, $"[{runId}] Error running batch {batchCount}", ex.ToString());

                    // stop execution if any exception was thrown
                    if (abortOnErrors)
                    {
                        break;
                    }
                }

                // stop processing if there are less than batchSize records to process => it's last batch, or we've reached max batches => always stop at last batch
                // if maxBatches is -1 we have to process all records
                if (recordsProcessed < batchSize || (maxBatches != -1 && batchCount >= maxBatches))
                {
                    break;
                }

                // cooperative cancellation
                if (cancellationToken.IsCancellationRequested)
                {
                    eventLog.Warning(EventLogSource.BackgroundJobs, scheduleId, $"[{runId}] Schedule has been cancelled");
                    break;
                }

                // limit SQL Server load
                await Task.Delay(TimeSpan.FromMilliseconds(batchIntervalMilliseconds));

                // increment batch counter
                batchCount += 1;
            }
        }
    }
}
