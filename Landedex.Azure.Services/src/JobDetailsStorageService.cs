/*
 * Stores and reads three kinds of job data (messages, compilation messages and test results) in
 * separate Azure tables, with the job id as the partition. Each Add method creates its table if
 * needed, groups items into batches of ten with fresh GUID row keys, and sends them one batch at a
 * time. The Get methods read the job's whole partition through ExecuteQuery and map rows back to
 * models, turning a missing Created into tick zero UTC. The Delete methods share
 * DeleteJobTableRecords. Every operation builds a new table client from the current system storage
 * configuration through TableClient.
 */
namespace Landedex.Azure.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Landedex.Models;
    using Landedex.Services;
    using Landedex.Utilities;

    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Auth;
    using Microsoft.WindowsAzure.Storage.Table;

    /// <summary>
    /// Stores per-job records in three tables, keyed by job id as PartitionKey with a random GUID
    /// RowKey. All calls block on the async storage API.
    /// </summary>
    public class JobDetailsStorageService : IJobDetailsStorageService
    {
        /// <summary>
        /// Row layout for the JobMessages table. Created is nullable so that a model whose Created
        /// is unset stores no timestamp rather than the minimum date.
        /// </summary>
        public class JobMessageEntity : TableEntity
        {
            public string Category { get; set; }

            public string Message { get; set; }

            public string Details { get; set; }

            public DateTimeOffset? Created { get; set; }
        }

        /// <summary>
        /// Row layout for BuildJobCompilationMessages. Line and Column are nullable and copied
        /// straight from the model in both directions, so a message with no position keeps null.
        /// </summary>
        public class BuildJobCompilationMessageEntity : TableEntity
        {
            public string Category { get; set; }

            public string Message { get; set; }

            public string Details { get; set; }

            public string FileName { get; set; }

            public int? Line { get; set; }

            public int? Column { get; set; }

            public string ProjectName { get; set; }

            public string ProjectFileName { get; set; }

            public DateTimeOffset? Created { get; set; }
        }

        /// <summary>
        /// Row layout for BuildJobTests. Duration is a nullable long, and Updated is copied as
        /// given, without the default-to-null step that Created goes through.
        /// </summary>
        public class BuildJobTestEntity : TableEntity
        {
            public string Name { get; set; }

            public string FileName { get; set; }

            public string Framework { get; set; }

            public string Outcome { get; set; }

            public long? Duration { get; set; }

            public string ErrorMessage { get; set; }

            public string ErrorStackTrace { get; set; }

            public string StdOut { get; set; }

            public string StdErr { get; set; }

            public DateTimeOffset? Created { get; set; }

            public DateTimeOffset? Updated { get; set; }
        }

        private ISystemSettingsService systemSettings;

        /// <summary>
        /// Supplies the system storage configuration, which TableClient reads again on every
        /// access.
        /// </summary>
        private IArtifactStorageConfigurationService artifactStorageConfigutationService;

        public JobDetailsStorageService(ISystemSettingsService systemSettings, IArtifactStorageConfigurationService artifactStorageConfigutationService)
        {
            this.systemSettings = systemSettings;
            this.artifactStorageConfigutationService = artifactStorageConfigutationService;
        }

        /// <summary>
        /// Only Message and Details are trimmed here. Category is stored as given.
        /// </summary>
        public void AddMessages(string jobId, IEnumerable<JobMessageModel> messages)
        {
            var messagesTable = this.TableClient.GetTableReference("JobMessages");
            // Wait blocks the calling thread, and a failure surfaces as an AggregateException that
            // wraps the storage error.
            messagesTable.CreateIfNotExistsAsync().Wait();

            // Groups of 10 keep each batch well under the table batch limit. Every entity shares
            // jobId as its partition, as a batch requires.
            foreach (var batch in messages.Batch(10))
            {
                var tableBatchOperation = new TableBatchOperation();

                foreach (var message in batch)
                {
                    // Each row gets a new GUID RowKey, so calling this twice with the same
                    // messages stores two copies instead of colliding. A Created equal to
                    // default(DateTimeOffset) is stored as null. GetMessages reads it back as tick
                    // zero UTC, so an unset time comes back as 0001-01-01 UTC.
                    var entity = new JobMessageEntity
                    {
                        PartitionKey = jobId,
                        RowKey = System.Guid.NewGuid().ToString(),
                        Category = message.Category,
                        Message = TrimPropertyValue(message.Message),
                        Details = TrimPropertyValue(message.Details),
                        Created = message.Created == default(DateTimeOffset) ? default(DateTimeOffset?) : message.Created
                    };
                    tableBatchOperation.Insert(entity);
                }

                // Each batch finishes before the next one is built. If a later batch fails, the
                // earlier ones stay written.
                messagesTable.ExecuteBatchAsync(tableBatchOperation).Wait();
            }
        }

        /// <summary>
        /// Returns every message stored under jobId, across all query segments. A job with no rows
        /// gives an empty list.
        /// </summary>
        public IList<JobMessageModel> GetMessages(string jobId)
        {
            var messagesTable = this.TableClient.GetTableReference("JobMessages");
            messagesTable.CreateIfNotExistsAsync().Wait();

            var query =
                new TableQuery<JobMessageEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", "eq", jobId));

            var results = ExecuteQuery(messagesTable, query);

            // Rows come back in RowKey order. Because RowKeys are random GUIDs, this is not
            // insertion or Created order.
            return
                results.Select(
                    message =>
                    new JobMessageModel
                    {
                        Category = message.Category,
                        Created = message.Created ?? new DateTime(0, DateTimeKind.Utc),
                        Details = message.Details,
                        Message = message.Message
                    }).ToList();
        }

        /// <summary>
        /// Removes every JobMessages row for the job.
        /// </summary>
        public void DeleteMessages(string jobId)
        {
            this.DeleteJobTableRecords("JobMessages", jobId);
        }

        /// <summary>
        /// Unlike AddMessages, Message and Details are copied without TrimPropertyValue, so long
        /// values are sent at full length.
        /// </summary>
        public void AddCompilationMessages(string jobId, IEnumerable<BuildJobCompilationMessageModel> messages)
        {
            var messagesTable = this.TableClient.GetTableReference("BuildJobCompilationMessages");
            messagesTable.CreateIfNotExistsAsync().Wait();

            foreach (var batch in messages.Batch(10))
            {
                var tableBatchOperation = new TableBatchOperation();

                foreach (var message in batch)
                {
                    var entity = new BuildJobCompilationMessageEntity
                    {
                        PartitionKey = jobId,
                        RowKey = System.Guid.NewGuid().ToString(),
                        Category = message.Category,
                        Message = message.Message,
                        Details = message.Details,
                        Created = message.Created == default(DateTimeOffset) ? default(DateTimeOffset?) : message.Created,
                        Line = message.Line,
                        Column = message.Column,
                        FileName = message.FileName,
                        ProjectFileName = message.ProjectFileName,
                        ProjectName = message.ProjectName
                    };
                    tableBatchOperation.Insert(entity);
                }

                // Runs synchronously per batch, as in AddMessages. A failure stops the loop and
                // leaves the earlier batches stored.
                messagesTable.ExecuteBatchAsync(tableBatchOperation).Wait();
            }
        }

        /// <summary>
        /// Reads the job's whole partition. Row order follows the random GUID RowKeys, not the
        /// order in which the messages were added.
        /// </summary>
        public IList<BuildJobCompilationMessageModel> GetCompilationMessages(string jobId)
        {
            var messagesTable = this.TableClient.GetTableReference("BuildJobCompilationMessages");
            messagesTable.CreateIfNotExistsAsync().Wait();

            var query =
                new TableQuery<BuildJobCompilationMessageEntity>().Where(
                    TableQuery.GenerateFilterCondition("PartitionKey", "eq", jobId));

            var results = ExecuteQuery(messagesTable, query);

            return
                results.Select(
                    message =>
                    new BuildJobCompilationMessageModel
                    {
                        Category = message.Category,
                        Created = message.Created ?? new DateTime(0, DateTimeKind.Utc),
                        Details = message.Details,
                        Message = message.Message,
                        FileName = message.FileName,
                        Line = message.Line,
                        Column = message.Column,
                        ProjectName = message.ProjectName,
                        ProjectFileName = message.ProjectFileName,
                    }).ToList();
        }

        /// <summary>
        /// Removes every BuildJobCompilationMessages row for the job.
        /// </summary>
        public void DeleteCompilationMessages(string jobId)
        {
            this.DeleteJobTableRecords("BuildJobCompilationMessages", jobId);
        }

        /// <summary>
        /// The four free-text fields that can be long (ErrorMessage, ErrorStackTrace, StdOut,
        /// StdErr) are trimmed. Name, FileName, Framework and Outcome are stored as given.
        /// </summary>
        public void AddTests(string jobId, IEnumerable<BuildJobTestModel> tests)
        {
            var testsTable = this.TableClient.GetTableReference("BuildJobTests");
            testsTable.CreateIfNotExistsAsync().Wait();

            foreach (var batch in tests.Batch(10))
            {
                var tableBatchOperation = new TableBatchOperation();

                foreach (var test in batch)
                {
                    // Created gets the same default-to-null conversion as the message methods.
                    // Updated is passed through unchanged.
                    var entity = new BuildJobTestEntity
                    {
                        PartitionKey = jobId,
                        RowKey = System.Guid.NewGuid().ToString(),
                        Created = test.Created == default(DateTimeOffset) ? default(DateTimeOffset?) : test.Created,
                        Duration = test.Duration,
                        ErrorMessage = TrimPropertyValue(test.ErrorMessage),
                        ErrorStackTrace = TrimPropertyValue(test.ErrorStackTrace),
                        FileName = test.FileName,
                        Framework = test.Framework,
                        Name = test.Name,
                        Outcome = test.Outcome,
                        StdErr = TrimPropertyValue(test.StdErr),
                        StdOut = TrimPropertyValue(test.StdOut),
                        Updated = test.Updated
                    };
                    tableBatchOperation.Insert(entity);
                }

                // A failure in one batch throws, which stops the loop. Earlier batches stay
                // written, so a job can be left partly stored.
                testsTable.ExecuteBatchAsync(tableBatchOperation).Wait();
            }
        }

        /// <summary>
        /// Same 32000-character cut as in the event log service. For example, a 40000-character
        /// StdOut is stored as its first 32000 characters.
        /// </summary>
        private string TrimPropertyValue(string stdOut)
        {
            const int MaxStdOutLength = 32000;
            // The bound is inclusive. A 32000-character value is returned as is, while a
            // 32001-character value loses its last character.
            if (stdOut == null || stdOut.Length <= MaxStdOutLength)
            {
                return stdOut;
            }

            return stdOut.Substring(0, MaxStdOutLength);
        }

        /// <summary>
        /// Returns every test row for jobId in RowKey order. A null Created becomes tick zero UTC,
        /// and the other fields map across one to one.
        /// </summary>
        public IList<BuildJobTestModel> GetTests(string jobId)
        {
            var testsTable = this.TableClient.GetTableReference("BuildJobTests");
            testsTable.CreateIfNotExistsAsync().Wait();

            var query = new TableQuery<BuildJobTestEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", "eq", jobId));

            var results = ExecuteQuery(testsTable, query);

            return results.Select(test =>
                new BuildJobTestModel
                {
                    Created = test.Created ?? new DateTime(0, DateTimeKind.Utc),
                    Duration = test.Duration,
                    ErrorMessage = test.ErrorMessage,
                    ErrorStackTrace = test.ErrorStackTrace,
                    FileName = test.FileName,
                    Framework = test.Framework,
                    Name = test.Name,
                    Outcome = test.Outcome,
                    StdOut = test.StdOut,
                    StdErr = test.StdErr,
                    Updated = test.Updated
                }).ToList();
        }

        /// <summary>
        /// Removes every BuildJobTests row for the job.
        /// </summary>
        public void DeleteTests(string jobId)
        {
            this.DeleteJobTableRecords("BuildJobTests", jobId);
        }

        /// <summary>
        /// Deletes the rows returned across all query segments. DynamicTableEntity carries
        /// the ETag that Delete needs for its concurrency check.
        /// </summary>
        private void DeleteJobTableRecords(string tableName, string jobId)
        {
            // A separate client is built here, so the configuration is read again for each delete
            // call.
            var table = this.TableClient.GetTableReference(tableName);
            // The table is created if missing, so deleting from a fresh store finds no rows rather
            // than failing on a missing table.
            table.CreateIfNotExistsAsync().Wait();

            var query = new TableQuery<DynamicTableEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", "eq", jobId));

            // All matching rows are loaded before any delete starts. For example, 25 rows become
            // batches of 10, 10 and 5.
            var results = ExecuteQuery(table, query);

            foreach (var batch in results.Batch(10))
            {
                var tableBatchOperation = new TableBatchOperation();

                foreach (var record in batch)
                {
                    // Delete matches on the ETag read above, so a row changed after the query
                    // makes the whole batch fail.
                    tableBatchOperation.Delete(record);
                }

                // Batches run one after another. If a later batch fails, the rows from earlier
                // batches are already gone.
                table.ExecuteBatchAsync(tableBatchOperation).Wait();
            }
        }

        /// <summary>
        /// Reads every query segment, following the continuation token until none is left.
        /// </summary>
        private static List<T> ExecuteQuery<T>(CloudTable table, TableQuery<T> query) where T : ITableEntity, new()
        {
            // Results build up in memory, so a large partition is held in full before the method
            // returns.
            var results = new List<T>();
            TableContinuationToken token = null;
            do
            {
                // The first call passes a null token to start from the beginning. Result blocks
                // until the segment arrives.
                var segment = table.ExecuteQuerySegmentedAsync(query, token).Result;
                results.AddRange(segment.Results);
                // The service returns a token while more rows remain. A null token ends the loop.
                token = segment.ContinuationToken;
            }
            while (token != null);

            return results;
        }

        /// <summary>
        /// Same client construction as in the event log service. It throws when system storage is
        /// not Azure, so every public method here throws in that case.
        /// </summary>
        private CloudTableClient TableClient
        {
            get
            {
                // The configuration is fetched on every property read, so a change to system
                // storage affects the next operation.
                var systemStorageConfiguration = this.artifactStorageConfigutationService.GetSystemStorageConfiguration();
                // An ordinary string comparison, so any StorageType other than exactly "Azure"
                // throws, including a value that differs only in case.
                if (systemStorageConfiguration.StorageType != "Azure")
                {
                    throw new Exception("To store job details in a cloud system storage service must be Azure Storage.");
                }

                // A JSON round trip turns the untyped Settings object into
                // ArtifactStorageSettingsAzure, from which the account name and key are read.
                var azureStorageSettings = JsonUtility.Deserialize<ArtifactStorageSettingsAzure>(JsonUtility.Serialize(systemStorageConfiguration.Settings, indented: true));

                // The table endpoint is the account's own unless LANDEDEX_AZURE_TABLE_ENDPOINT names
                // another ("{0}" standing for the account name).
                var tableEndpoint = new Uri(string.Format(EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_AZURE_TABLE_ENDPOINT", "https://{0}.table.core.windows.net"), azureStorageSettings.AccountName));

                // Only the table endpoint is given, with the blob, queue and file endpoints left
                // null, so the account serves only to create this table client.
                return new CloudStorageAccount(new StorageCredentials(azureStorageSettings.AccountName, azureStorageSettings.AccountAccessKey), null, null, tableEndpoint, null).CreateCloudTableClient();
            }
        }

    }
}
