/*
 * Stores and reads event log records in an Azure table named "EventLog". Each public call builds a
 * fresh table client from the system storage configuration, which must be Azure, and creates the
 * table if it is missing. Reads return up to a requested count of records from one partition,
 * optionally resuming after a given row key. Writes group records by partition key and insert each
 * group as one batch, with Message and Details cut to a bounded length first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Models;
using Landedex.Services;
using Landedex.Utilities;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Table;

namespace Landedex.Azure.Services
{
    public class EventLogStorageService : IEventLogStorageService
    {
        private ISystemSettingsService systemSettings;

        private IArtifactStorageConfigurationService artifactStorageConfigutationService;

        public EventLogStorageService(ISystemSettingsService systemSettings, IArtifactStorageConfigurationService artifactStorageConfigutationService)
        {
            this.systemSettings = systemSettings;
            this.artifactStorageConfigutationService = artifactStorageConfigutationService;
        }

        /// <summary>
        /// A null or empty startRowKey reads from the start of the partition; otherwise only rows
        /// strictly after it are returned, so passing the last RowKey of one page fetches the next.
        /// </summary>
        public async Task<IList<EventLogRecord>> GetRecords(string partitionKey, string startRowKey, int recordsCount)
        {
            var messagesTable = this.TableClient.GetTableReference("EventLog");
            // Creating the table on first use lets a read on a new account return an empty list
            // instead of failing.
            await messagesTable.CreateIfNotExistsAsync();

            var filter = TableQuery.GenerateFilterCondition("PartitionKey", "eq", partitionKey);

            if (!string.IsNullOrEmpty(startRowKey))
            {
                var rowKeyFilter = TableQuery.GenerateFilterCondition("RowKey", "gt", startRowKey);
                filter = TableQuery.CombineFilters(filter, "and", rowKeyFilter);
            }

            // Take caps the count on the server side, and only one segment is fetched (null
            // continuation token), so fewer than recordsCount may come back.
            var query = new TableQuery<EventLogRecordEntity>().Where(filter).Take(recordsCount);

            var results = await messagesTable.ExecuteQuerySegmentedAsync(query, null);

            var records = new List<EventLogRecord>();

            var recordsAdded = 0;

            foreach (var r in results)
            {
                records.Add(new EventLogRecord()
                {
                    PartitionKey = r.PartitionKey,

                    RowKey = r.RowKey,

                    Category = r.Category,

                    Details = r.Details,

                    Message = r.Message
                });

                recordsAdded++;

                // Stops the copy at recordsCount even if the segment holds more rows.
                if (recordsAdded == recordsCount)
                {
                    break;
                }
            }

            return records;
        }

        public async Task Write(IEnumerable<EventLogRecord> records)
        {
            var messagesTable = this.TableClient.GetTableReference("EventLog");
            await messagesTable.CreateIfNotExistsAsync();

            // Table batches must share a single partition key, so the records are split into one
            // batch per key.
            var batches = records.GroupBy(r => r.PartitionKey);

            foreach (var batch in batches)
            {
                var tableBatchOperation = new TableBatchOperation();

                foreach (var eventLogRecord in batch)
                {
                    var entity = new EventLogRecordEntity()
                    {
                        PartitionKey = eventLogRecord.PartitionKey,

                        RowKey = eventLogRecord.RowKey,

                        Category = eventLogRecord.Category,

                        Message = TrimPropertyValue(eventLogRecord.Message),

                        Details = TrimPropertyValue(eventLogRecord.Details)
                    };
                    tableBatchOperation.Insert(entity);
                }

                // Batches run one after another; a failing batch throws, and partitions already
                // written stay written. Insert rejects an existing PartitionKey/RowKey pair.
                await messagesTable.ExecuteBatchAsync(tableBatchOperation);
            }
        }

        /// <summary>
        /// Table row shape; PartitionKey and RowKey come from TableEntity.
        /// </summary>
        public class EventLogRecordEntity : TableEntity
        {
            public string Category { get; set; }

            public string Message { get; set; }

            public string Details { get; set; }
        }

        /// <summary>
        /// Null and short values pass through unchanged; a 40000-character value becomes its first
        /// 32000 characters, which stays under table storage's 64 KiB string limit.
        /// </summary>
        private string TrimPropertyValue(string stdOut)
        {
            const int MaxStdOutLength = 32000;
            if (stdOut == null || stdOut.Length <= MaxStdOutLength)
            {
                return stdOut;
            }

            return stdOut.Substring(0, MaxStdOutLength);
        }

        /// <summary>
        /// Built anew on each access and throws unless the system storage type is "Azure".
        /// </summary>
        private CloudTableClient TableClient
        {
            get
            {
                var systemStorageConfiguration = this.artifactStorageConfigutationService.GetSystemStorageConfiguration();
                if (systemStorageConfiguration.StorageType != "Azure")
                {
                    throw new Exception("To store job details in a cloud system storage service must be Azure Storage.");
                }

                // Round-tripping through JSON turns the loosely typed Settings object into
                // ArtifactStorageSettingsAzure.
                var azureStorageSettings = JsonUtility.Deserialize<ArtifactStorageSettingsAzure>(JsonUtility.Serialize(systemStorageConfiguration.Settings, indented: true));

                // The table endpoint is the account's own unless LANDEDEX_AZURE_TABLE_ENDPOINT names
                // another ("{0}" standing for the account name).
                var tableEndpoint = new Uri(string.Format(EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_AZURE_TABLE_ENDPOINT", "https://{0}.table.core.windows.net"), azureStorageSettings.AccountName));

                // Only the table endpoint is set; the blob, queue and file endpoints are left
                // null.
                return new CloudStorageAccount(new StorageCredentials(azureStorageSettings.AccountName, azureStorageSettings.AccountAccessKey), null, null, tableEndpoint, null).CreateCloudTableClient();
            }
        }
    }
}
