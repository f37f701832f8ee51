/*
 * Runs scheduled jobs by consuming the queue that ScheduleService fills. Start ensures the queue
 * exists, subscribes to a cache channel for cancellation requests, and then starts the message
 * pump. A message is accepted only if its correlation id matches the stored active schedule. The
 * schedule is then rescheduled, and its job, resolved by its job type key, runs on a background
 * task. A cache key holding the start time refuses overlapping runs, and a per-instance map of
 * cancellation sources lets a published cancellation stop a run. Both are bounded by the four-hour
 * maximum runtime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Models;
using Autofac;
using Microsoft.Extensions.Logging;

namespace Landedex.Services
{
    public class Scheduler : IScheduler
    {
        private IApplicationSettings settings;
        private IQueueingService queueService;
        private ICacheService cache;
        private ILifetimeScope schedulerScope;
        private IEventLogService eventLog;
        private IAccountEvents accountEvents;

        private string schedulerQueueName;
        /// <summary>
        /// One source per run started on this instance, keyed by schedule id; the channel handler
        /// can cancel only entries held here.
        /// </summary>
        private ConcurrentDictionary<int, CancellationTokenSource> runningSchedules = new ConcurrentDictionary<int, CancellationTokenSource>();

        /// <summary>
        /// Serves as the job token's timeout and as the start-time key's lifetime, so a key left
        /// behind stops refusing runs after the same four hours.
        /// </summary>
        private static readonly int SCHEDULE_MAX_RUNTIME_HOURS = 4;
        
        private static readonly string SCHEDULE_STARTED_TIME_KEY_PREFIX = "SCHEDULE_STARTED_TIME_";        
        /// <summary>
        /// Cache counter incremented once per run to number runs in log entries.
        /// </summary>
        private static readonly string SCHEDULES_RUN_COUNTER_KEY = "SCHEDULES_RUN_COUNTER_KEY";
        private static readonly string SCHEDULE_CANCELLATION_CHANNEL = "SCHEDULE_CANCELLATION_CHANNEL";
        
        public Scheduler(IApplicationSettings settings, IQueueingService queueService, ICacheService cache, ILifetimeScope schedulerScope, IEventLogService eventLog, IAccountEvents accountEvents)
        {
            this.settings = settings;
            this.queueService = queueService;            
            this.cache = cache;
            this.schedulerScope = schedulerScope;
            this.eventLog = eventLog;
            this.accountEvents = accountEvents;
        }

        public async Task Start()
        {
            schedulerQueueName = settings.GetSetting("Messaging.ScheduleJobsQueueName");

            int totalAttempts = 10;

            // Ten attempts with a one-minute wait after each failure, the last included, so
            // complete failure throws after about ten minutes.
            for (int attempt = 1; attempt <= totalAttempts; ++attempt)
            {
                try
                {
                    Trace.TraceInformation("[Scheduler] Starting (attempt {0} of {1})", attempt, totalAttempts);

                    Trace.TraceInformation("[Scheduler] Checking queue");

                    if (!await queueService.QueueExistsAsync(schedulerQueueName))
                    {
                        Trace.TraceInformation("[Scheduler] Creating queue");

                        try
                        {
                            // Another instance may create the queue between the existence check
                            // and this call, and that case counts as success.
                            await queueService.CreateQueueAsync(schedulerQueueName, null, null, true);
                        }
                        catch (QueueAlreadyExistsException)
                        {
                            Trace.TraceWarning("[Scheduler] Queue has already been created by another instance");
                        }
                    }
                    else
                    {
                        Trace.TraceInformation("[Scheduler] Queue already exists");
                    }

                    // The pump starts only once the cancellation subscription is in place, and
                    // success returns before the retry delay.
                    await SubscribeScheduleCancellation();                    

                    ProcessScheduleQueue();

                    Trace.TraceInformation("[Scheduler] Started");

                    return;
                }
                catch (Exception e)
                {
                    Trace.TraceWarning("[Scheduler] Error starting (attempt {0} or {1} - retrying in 1 minute): {2}", attempt, totalAttempts, e.Message);
                }

                await Task.Delay(TimeSpan.FromMinutes(1));
            }

            throw new Exception($"Scheduler failed to start in {totalAttempts} attempts. See \"LandeDex\" event log for more details.");
        }

        private void ProcessScheduleQueue()
        {
            Trace.TraceInformation("[Scheduler] Starting message pump");

            // Errors passed to the second callback are only traced.
            queueService.GetQueuePump(schedulerQueueName).OnMessageAsync(async (msg) =>
            {
                await ProcessScheduleMessage(msg);
            },
            (ex) =>
            {
                Trace.TraceError("Error receiving Scheduler message: {0}", ex.Message);
            }, 
            true,
            50);

            Trace.TraceInformation("[Scheduler] Message pump started");
        }

        private async Task ProcessScheduleMessage(IQueueMessage message)
        {
            // Both properties are cast directly, so a message lacking them or holding other types
            // throws inside the handler.
            int scheduleId = (int)message.Properties["ScheduleId"];
            var correlationId = (string)message.Properties["CorrelationId"];

            Trace.WriteLine($"Scheduler message: ScheduleId={scheduleId}, CorrelationId={correlationId}");

            string jobType = null;
            var jobParameters = new Dictionary<string, object>();
            int accountId = 0; 

            // The schedule is read and updated in its own lifetime scope, disposed before the job
            // starts; the job resolves its services from a later scope.
            using (var scope = schedulerScope.BeginLifetimeScope())
            {
                var scheduleService = scope.Resolve<IScheduleService>();

                var schedule = scheduleService.GetSchedule(scheduleId);
                // A deleted, inactive or since-rescheduled schedule leaves jobType null, and the
                // message then does nothing.
                if (schedule != null && schedule.CorrelationId == correlationId && schedule.IsActive)
                {
                    accountId = schedule.AccountId;
                    jobType = schedule.ScheduleJobType;

                    if (schedule.ScheduleJobParametersJson != null)
                    {
                        jobParameters = JsonUtility.Deserialize<Dictionary<string, object>>(schedule.ScheduleJobParametersJson);
                    }

                    schedule.LastRun = DateTimeOffset.UtcNow;

                    // Rescheduling happens before the overlap check below, so the next occurrence
                    // is queued even when this one is refused.
                    await scheduleService.UpdateSchedule(schedule, DateTime.UtcNow);
                }
            }

            if (jobType != null)
            {
                var previouslyStarted = await GetScheduleStartedTime(scheduleId);
                // A key still present means a run is in progress, or one ended without clearing it
                // less than four hours ago.
                if (previouslyStarted.HasValue)
                {
                    eventLog.Warning(EventLogSource.Schedule, scheduleId, $"Schedule cannot be started as it's currently running");
                    return;
                }

                long runId = await cache.IncrementAsync(SCHEDULES_RUN_COUNTER_KEY, 1L);

                // The task is not awaited, so the message handler returns without waiting for the
                // job.
                _ = Task.Run(async () =>
                {
                    DateTime started = DateTime.UtcNow;

                    // The token cancels itself after four hours, or earlier when the cancellation
                    // handler or the finally block cancels the source.
                    var cts = new CancellationTokenSource(TimeSpan.FromHours(SCHEDULE_MAX_RUNTIME_HOURS));

                    runningSchedules.TryAdd(scheduleId, cts);

                    await SetScheduleStartTime(scheduleId, started);

                    await accountEvents.ScheduleUpdated(accountId, new ScheduleUpdatedEventArgs() { ScheduleId = scheduleId, Started = started });

                    using (var scope = schedulerScope.BeginLifetimeScope())
                    {
                        Trace.TraceInformation($"Start scheduled job (ID={scheduleId}) of type '{jobType}', run {runId}");

                        eventLog.Info(EventLogSource.Schedule, scheduleId, $"[{runId}] Schedule started", jobParameters != null ? $"Parameters: {JsonUtility.Serialize(jobParameters, false)}" : null);

                        try
                        {                            
                            // The job type string is the registration key; an unregistered type
                            // throws and is logged by the catch below.
                            var job = scope.ResolveKeyed<IScheduleJob>(jobType);

                            // Convert.ToInt32 throws OverflowException once the counter passes
                            // int.MaxValue, and that is logged like a job failure.
                            await job.Run(scheduleId, Convert.ToInt32(runId), jobParameters, cts.Token);

                            eventLog.Info(EventLogSource.Schedule, scheduleId, $"[{runId}] Schedule finished in {DateTime.UtcNow - started}");

                            Trace.TraceInformation($"Finished scheduled job (ID={scheduleId}) of type '{jobType}', run {runId}");
                        }
                        catch (Exception e)
                        {
                            eventLog.Error(EventLogSource.Schedule, scheduleId, $"[{runId}] Error running schedule", e.ToString());
                        }
                        finally
                        {
                            // Clears the overlap key even after an error, so the next occurrence
                            // is not refused; a cancellation message clears the key itself.
                            // Removes and cancels this run's source only if a cancellation message
                            // has not already taken it. This also stops its timer.
                            if (runningSchedules.TryRemove(new KeyValuePair<int, CancellationTokenSource>(scheduleId, cts)))
                            {
                                await RemoveScheduleStartTime(scheduleId);

                                cts.Cancel();
                            }
                        }

                        // Reached after success and after a caught error alike, telling the
                        // account the run has ended.
                        await accountEvents.ScheduleUpdated(accountId, new ScheduleUpdatedEventArgs() { ScheduleId = scheduleId, Started = null });
                    }
                });
            }
        }

        public async Task<DateTime?> GetScheduleStartedTime(int scheduleId)
        {
            var startedValue = await cache.GetStringAsync($"{SCHEDULE_STARTED_TIME_KEY_PREFIX}{scheduleId}");

            DateTime? started = null;

            if (startedValue != null)
            {
                // DateTime.Parse on the UTC round-trip string yields the same instant as local
                // time.
                started = DateTime.Parse(startedValue);
            }

            return started;
        }

        private async Task SetScheduleStartTime(int scheduleId, DateTime started)
        {
            // GetScheduleStartedTime reads this value back; the key lapses after the maximum
            // runtime.
            await cache.AddAsync($"{SCHEDULE_STARTED_TIME_KEY_PREFIX}{scheduleId}", DateTime.UtcNow.ToString("o"), TimeSpan.FromHours(SCHEDULE_MAX_RUNTIME_HOURS));
        }

        private async Task RemoveScheduleStartTime(int scheduleId)
        {
            await cache.RemoveAsync($"{SCHEDULE_STARTED_TIME_KEY_PREFIX}{scheduleId}");
        }

        private async Task SubscribeScheduleCancellation()
        {
            await cache.SubscribeChannelAsync(SCHEDULE_CANCELLATION_CHANNEL, ScheduleCancelled);
        }

        public async Task CancelSchedule(int scheduleId)
        {            
            // Publishes instead of cancelling locally, because the run may be on another instance;
            // each subscribed instance receives the id.
            await cache.PublishChannelAsync(SCHEDULE_CANCELLATION_CHANNEL, scheduleId.ToString());
        }

        private void ScheduleCancelled(string strScheduleId)
        {
            // int.Parse throws on a payload that is not an integer.
            int scheduleId = int.Parse(strScheduleId);

            Trace.TraceInformation($"Schedule {scheduleId} cancellation message received on '{Environment.MachineName}'");

            CancellationTokenSource cts = null;

            // Removing by key here makes the key-value removal in the job's finally block fail, so
            // that block does not clear the key or cancel again.
            if (runningSchedules.TryRemove(scheduleId, out cts))
            {
                // Cancel only signals the token; the job stops when it observes it.
                cts.Cancel();

                RemoveScheduleStartTime(scheduleId);

                Trace.TraceInformation($"Schedule {scheduleId} cancelled on '{Environment.MachineName}'");

                eventLog.Warning(EventLogSource.Schedule, scheduleId, "Schedule cancellation requested");
            }
        }
    }
}
