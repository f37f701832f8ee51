/*
 * Buffers event log records in memory and writes them to storage in batches from a background loop
 * that the constructor starts. Info, Warning and Error enqueue one record per source, keyed by
 * source and id, stamped with the current UTC time but with no row key yet. The loop takes up to
 * ten records at a time and gives each a row key from a counter in the shared cache. It then
 * writes the batch to a storage service resolved from a fresh lifetime scope. GetRecords reads a
 * page back and rebuilds each timestamp from its row key.
 */
using System.Collections.Concurrent;
using Landedex.Models;
using System;
using Landedex.Services;
using System.Threading.Tasks;
using System.Collections.Generic;
using Autofac;
using System.Diagnostics;

namespace Landedex.Services
{
    public class EventLogService : IEventLogService
    {
        /// <summary>
        /// Cache key of the counter incremented once per flushed record, so every instance using
        /// the same cache draws from one sequence.
        /// </summary>
        private static readonly string AUDIT_LOG_ROWKEY_COUNTER_KEY = "AUDIT_LOG_ROWKEY_COUNTER_KEY";

        private ICacheService _cache;
        private ILifetimeScope _parentScope;

        public EventLogService(ICacheService cache, ILifetimeScope parentScope)
        {
            _cache = cache;
            _parentScope = parentScope;

            // The flush loop never exits, and its task is not awaited or kept.
            Task.Run(async () => await FlushMessages());
        }

        /// <summary>
        /// Filled by callers on any thread and drained only by FlushMessages.
        /// </summary>
        private ConcurrentQueue<EventLogRecord> queue = new ConcurrentQueue<EventLogRecord>();

        public async Task<IList<EventLogRecord>> GetRecords(EventLogSource source, object sourceId, string startRowKey, int recordsCount)
        {
            var partitionKey = String.Format("{0}_{1}", source, sourceId);

            IList<EventLogRecord> records = null;

            using (var scope = _parentScope.BeginLifetimeScope())
            {
                // The storage is resolved and used inside its own scope, which is disposed as soon
                // as the read completes.
                records = await GetStorage(scope).GetRecords(partitionKey, startRowKey, recordsCount);
            }

            foreach (var record in records)
            {
                // The first 19 digits of the row key hold MaxValue.Ticks minus the record's ticks.
                // A record logged at tick T therefore gives MaxValue.Ticks minus (MaxValue.Ticks
                // minus T), which is T, and it is marked UTC because it came from UtcNow.
                record.Timestamp = new DateTime(DateTime.MaxValue.Ticks - Int64.Parse(record.RowKey.Substring(0, 19)), DateTimeKind.Utc);
            }

            return records;
        }

        public void Info(EventLogSource source, object sourceId, string message, object details = null, params AddSource[] addSources)
        {
            AddRecord(source, sourceId, EventLogCategory.Information, message, details, addSources);
        }

        public void Warning(EventLogSource source, object sourceId, string message, object details = null, params AddSource[] addSources)
        {
            AddRecord(source, sourceId, EventLogCategory.Warning, message, details, addSources);
        }

        public void Error(EventLogSource source, object sourceId, string message, object details = null, params AddSource[] addSources)
        {
            AddRecord(source, sourceId, EventLogCategory.Error, message, details, addSources);
        }

        private void AddRecord(EventLogSource source, object sourceId, string category, string message, object details = null, params AddSource[] addSources)
        {
            AddSourceRecord(source, sourceId, category, message, details);

            // Each extra source receives its own copy of the same record under its own partition
            // key.
            if (addSources != null && addSources.Length > 0)
            {
                foreach (var addSource in addSources)
                {
                    AddSourceRecord(addSource.Source, addSource.SourceId, category, message, details);
                }
            }
        }

        private void AddSourceRecord(EventLogSource source, object sourceId, string category, string message, object details = null)
        {
            // A null id in an extra source throws after the earlier sources' records are already
            // queued.
            if (sourceId == null)
            {
                throw new ArgumentNullException("sourceId");
            }

            // Details stay as they are when already a string and are otherwise serialized to JSON.
            queue.Enqueue(new EventLogRecord
            {
                PartitionKey = String.Format("{0}_{1}", source, sourceId),
                Category = category,
                Message = message,
                Details = (details is string) ? details.ToString() : JsonUtility.Serialize(details, true),
                Timestamp = DateTime.UtcNow,
            });
        }

        private async Task FlushMessages()
        {
            while (true)
            {
                var batch = new List<EventLogRecord>();

                // Takes at most ten records per batch and stops early once the queue is empty.
                for (int i = 0; i < 10; i++)
                {
                    EventLogRecord record = null;
                    if (queue.TryDequeue(out record) && record != null)
                    {
                        try
                        {
                            var counter = await _cache.IncrementAsync(AUDIT_LOG_ROWKEY_COUNTER_KEY, 1L);

                            var partitionKey = counter % 100000;
                            // Newer records get a smaller 19-digit prefix, so they sort first by
                            // row key. The counter suffix separates records with equal ticks; a
                            // counter of 123 gives 100000 minus 123, which is 99877.
                            record.RowKey = String.Format("{0:D19}{1:D5}", DateTime.MaxValue.Ticks - record.Timestamp.Ticks, 100000 - partitionKey);

                            batch.Add(record);
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError("Error getting new RowKey from cache: {0}", ex.ToString());
                            // The record goes to the back of the queue and is retried after a
                            // one-second pause, keeping its original timestamp.
                            queue.Enqueue(record);

                            await Task.Delay(TimeSpan.FromSeconds(1));
                        }
                    }
                    else
                    {
                        break;
                    }
                }

                if (batch.Count > 0)
                {
                    using (var scope = _parentScope.BeginLifetimeScope())
                    {
                        try
                        {
                            await GetStorage(scope).Write(batch);
                        }
                        catch (Exception ex)
                        {
                            // A failed write is only traced; the batch is cleared and its records
                            // are not retried.
                            Trace.TraceError("Error saving audit log records to the underlying storage: {0}", ex.ToString());
                        }
                        finally
                        {
                            batch.Clear();
                        }
                    }
                }
                else
                {
                    // Waits one second when there was nothing to write.
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }
        }

        public IEventLogStorageService GetStorage(ILifetimeScope scope)
        {
            var settings = scope.Resolve<IApplicationSettings>();

            // Any value other than a case-insensitive "true", including a missing setting, selects
            // the "sql" storage.
            var useCloudStorage = "true".Equals(settings.GetSetting("System.JobDetailsInCloudStorage"), StringComparison.OrdinalIgnoreCase);

            return scope.ResolveKeyed<IEventLogStorageService>(useCloudStorage ? "cloud" : "sql");
        }
    }
}
