/*
 * Tracks a job's run in a cache and moves its output to lasting storage when it ends. SetupJob
 * assigns the id and blob paths. StartJob seeds the console list and size counter and marks the
 * job running, and these entries expire after the configured job timeout. WriteConsole and
 * AddMessage append while the job runs, and FinishJob writes the console and a log derived from it
 * to artifact storage, saves messages and counts through the details storage and unit of work, and
 * then drops the cache keys. Readers try the cache first and fall back to blobs or details
 * storage, so they work both during and after a run.
 */
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.RemoteConsole;
using Landedex.Utilities;
using Autofac;
using NCrontab;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public class JobService: IJobService
    {
        #region Constants

        /// <summary>
        /// The {0} in each key template is the job id, so each job gets its own cache entries: the
        /// running and finished keys are flags, the console key holds a list of serialized commands
        /// and the size key holds a counter.
        /// </summary>
        private const string JOB_RUNNING_KEY = "job-running-{0}";
        private const string JOB_FINISHED_KEY = "job-finished-{0}";
        private const string JOB_MESSAGES_KEY = "job_messages_{0}";
        private const string JOB_MESSAGE_COUNTERS_KEY = "job_message_counters_{0}";
        private const string JOB_CONSOLE_KEY = "console-commands-{0}";
        private const string JOB_CONSOLE_SIZE_KEY = "console-size-{0}";
        private const string JOB_CONFIG_KEY = "job-config-{0}";

        /// <summary>
        /// Used both as the count passed when reading the console list from the cache and as the
        /// character limit for a message's text in AddMessage.
        /// </summary>
        private const int CONSOLE_READ_BATCH_SIZE = 500;
        private readonly int DEFAULT_MAX_LOG_SIZE_MB = 8;

        #endregion

        #region Private fields

        private IAccountQuotasService accountQuotasService;
        private ICacheService cache;
        private IJobDetailsStorageServiceFactory jobDetailsStorageServiceFactory;
        private IUnitOfWork unitOfWork;
        private IApplicationSettings appSettings;
        private ISystemSettingsService systemSettings;

        #endregion

        #region Properties

        /// <summary>
        /// Each Lazy defers reading settings or resolving storage until first use, so the
        /// constructor only stores its dependencies.
        /// </summary>
        private readonly Lazy<TimeSpan> _buildCacheItemTimeout;
        private TimeSpan BuildCacheItemTimeout => _buildCacheItemTimeout.Value;

        private readonly Lazy<long> _maxBuildLogSizeBytes;
        private long MaxBuildLogSizeBytes => _maxBuildLogSizeBytes.Value;

        private readonly Lazy<IArtifactStorageService> _artifactStorageService;
        private IArtifactStorageService ArtifactStorageService => _artifactStorageService.Value;

        #endregion

        #region Constructor

        public JobService(IAccountQuotasService accountQuotasService, IArtifactStorageConfigurationService artifactStorageConfigurationService, ICacheService cache, IJobDetailsStorageServiceFactory jobDetailsStorageServiceFactory, IUnitOfWork unitOfWork, IApplicationSettings appSettings, ISystemSettingsService systemSettings)
        {
            this.accountQuotasService = accountQuotasService;
            this.cache = cache;
            this.jobDetailsStorageServiceFactory = jobDetailsStorageServiceFactory;
            this.unitOfWork = unitOfWork;
            this.appSettings = appSettings;
            this.systemSettings = systemSettings;

            // Int32.Parse throws if the setting is missing or not an integer, and Lazy in its
            // default mode caches that exception, so every later use of the timeout throws the
            // same error.
            _buildCacheItemTimeout = new Lazy<TimeSpan>(() => TimeSpan.FromMinutes(Int32.Parse(appSettings.GetSetting("System.MaximumJobTimeoutMinutes"))));
            _artifactStorageService = new Lazy<IArtifactStorageService>(() => artifactStorageConfigurationService.GetSystemStorageService());

            // A setting of null, zero or a negative number keeps the 8 MB default of 8,388,608
            // bytes; a setting of 20 gives 20,971,520.
            _maxBuildLogSizeBytes = new Lazy<long>(() =>
            {
                var logSizeMb = DEFAULT_MAX_LOG_SIZE_MB;

                var settings = systemSettings.GetBuildEnvironmentSettings();
                if (settings.BuildLogSizeMb.HasValue)
                {
                    if (settings.BuildLogSizeMb.Value > 0)
                    {
                        logSizeMb = settings.BuildLogSizeMb.Value;
                    }
                }

                // Computed in long, so large settings do not overflow.
                return (long)logSizeMb * 1024 * 1024;
            });
        }

        #endregion

        #region Setup and finish


        /// <summary>
        /// Removing the running flag makes WriteConsole reject further output. The finished flag
        /// lives 30 minutes, and after that IsJobFinished reports false again.
        /// </summary>
        public async Task SetJobAsFinished(string jobId)
        {
            System.Diagnostics.Trace.TraceInformation("JobService.SetJobAsFinished: jobId={0}", jobId);

            await cache.RemoveAsync(String.Format(JOB_RUNNING_KEY, jobId));
            await cache.AddAsync(String.Format(JOB_FINISHED_KEY, jobId), "true", TimeSpan.FromMinutes(30));
        }

        public Task<bool> IsJobFinished(string jobId)
        {
            return cache.ExistsAsync(String.Format(JOB_FINISHED_KEY, jobId));
        }

        private Task SetJobAsRunning(string jobId)
        {
            System.Diagnostics.Trace.TraceInformation("JobService.SetJobAsRunning: jobId={0}", jobId);

            // The flag stores the start time and expires after the maximum job timeout, so a job
            // that is never finished still stops counting as running once that time passes.
            return cache.AddAsync(String.Format(JOB_RUNNING_KEY, jobId), DateTime.UtcNow.ToString(), BuildCacheItemTimeout);
        }

        public Task<bool> IsJobRunning(string jobId)
        {
            return cache.ExistsAsync(String.Format(JOB_RUNNING_KEY, jobId));
        }

        #endregion

        #region Messages

        public JobMessageModel ToModel(JobMessage message)
        {
            return new JobMessageModel
            {
                Category = message.Category,
                Created = message.Created,
                Details = message.Details,
                Message = message.Message
            };
        }

        /// <summary>
        /// While the job runs, the list comes from the cache; once FinishJob has removed that key,
        /// it comes from the details storage the factory picks for this job.
        /// </summary>
        public JobMessagesModel GetMessages(Job job)
        {
            var counters = GetMessageCounters(job);
            if (cache.Exists(JobMessagesCacheKey(job.JobId)))
            {
                counters.List = cache.ListGet<JobMessageModel>(JobMessagesCacheKey(job.JobId));
            }
            else
            {
                var jobDetailsStorageService = jobDetailsStorageServiceFactory.GetService(job);
                counters.List = jobDetailsStorageService.GetMessages(job.JobId);
            }

            return counters;
        }

        /// <summary>
        /// Counts come from the cache hash while it exists. Once the status is completed they come
        /// from the job's stored totals, counting job.Messages when those totals are null.
        /// Otherwise they are zero, for example for a queued job.
        /// </summary>
        public JobMessagesModel GetMessageCounters(Job job)
        {
            JobMessagesModel result = new JobMessagesModel();

            if (cache.Exists(JobMessageCountersCacheKey(job.JobId)))
            {
                var arr = cache.HashGetCounters(JobMessageCountersCacheKey(job.JobId), new string[] { "Total", "Errors" });
                result.Total = arr[0];
                result.Errors = arr[1];
            }
            else if (BuildStatus.IsCompleted(job.Status))
            {
                result.Total = job.MessagesTotal.HasValue ? job.MessagesTotal.Value : job.Messages.Count;
                result.Errors = job.MessagesError.HasValue ? job.MessagesError.Value : job.Messages.Count(m => m.Category == "error");
            }
            else
            {
                result.Total = 0;
                result.Errors = 0;
            }

            return result;
        }

        /// <summary>
        /// Truncates the message in place, so the caller's object changes: Category is cut to 30
        /// characters, Message to 500 and Details to 1000.
        /// </summary>
        public async Task AddMessage(string jobId, JobMessageModel message, bool checkQuotas = false)
        {
            string messagesCacheKey = JobMessagesCacheKey(jobId);
            string countersCacheKey = JobMessageCountersCacheKey(jobId);

            if ((message.Category != null) && (message.Category.Length > 30))
            {
                message.Category = message.Category.Substring(0, 30);
            }

            if ((message.Message != null) && (message.Message.Length > CONSOLE_READ_BATCH_SIZE))
            {
                message.Message = message.Message.Substring(0, CONSOLE_READ_BATCH_SIZE);
            }

            if ((message.Details != null) && (message.Details.Length > 1000))
            {
                message.Details = message.Details.Substring(0, 1000);
            }

            var messages = new JobMessageModel[] { message };
            await cache.ListAddAsync(messagesCacheKey, messages);

            // update counters
            var total = await cache.HashIncrementAsync(countersCacheKey, "Total", messages.Count());
            // Adds 1 for a message in the "error" category and 0 otherwise.
            await cache.HashIncrementAsync(countersCacheKey, "Errors", messages.Count(m => m.Category == "error"));

            // HashIncrementAsync returns the new total, so 1 means this call created the counters
            // and expiry is set only then; for example, the first message gives 1 and sets both
            // lifetimes, and the second gives 2 and leaves them as they are.
            if (total == 1)
            {
                // set both caches expiration upon adding first item
                await cache.ExpireAsync(messagesCacheKey, BuildCacheItemTimeout);
                await cache.ExpireAsync(countersCacheKey, BuildCacheItemTimeout);
            }
        }

        /// <summary>
        /// Used once a job's cache entries are gone: the message goes straight to details storage,
        /// and the stored totals are bumped and committed, with both starting from zero when no
        /// total was recorded yet.
        /// </summary>
        public void AddFinishedJobMessage(Job job, JobMessageModel message)
        {
            var jobDetailsStorageService = jobDetailsStorageServiceFactory.GetService(job);
            jobDetailsStorageService.AddMessages(job.JobId, new List<JobMessageModel> { message });

            if (!job.MessagesTotal.HasValue)
            {
                job.MessagesTotal = 0;
                job.MessagesError = 0;
            }

            job.MessagesTotal += 1;
            job.MessagesError += message.Category == "error" ? 1 : 0;
            Save();
        }

        private string JobMessagesCacheKey(string jobId)
        {
            return String.Format(JOB_MESSAGES_KEY, jobId);
        }

        private string JobMessageCountersCacheKey(string jobId)
        {
            return String.Format(JOB_MESSAGE_COUNTERS_KEY, jobId);
        }

        #endregion

        #region Setup & start & complete

        /// <summary>
        /// Only fills in fields; nothing reaches the cache or storage until StartJob and FinishJob.
        /// All three file names share the jobs/{id} prefix, for example jobs/{id}/log.txt.
        /// </summary>
        public void SetupJob(Job job)
        {
            job.JobId = StringExtensions.GenerateRandomString(16);
            job.Status = "queued";
            job.Created = DateTime.UtcNow;

            string root = $"jobs/{job.JobId}";
            job.LogFileName = $"{root}/log.txt";
            job.ConsoleFileName = $"{root}/console.txt";
            job.ConfigFileName = $"{root}/config.json";
        }

        public async Task StartJob(Job job)
        {
            System.Diagnostics.Trace.TraceInformation("JobService.StartJob: jobId={0}", job.JobId);

            // The empty entry gives the console list a key before its expiry is set;
            // LoadConsoleDataFromCache skips empty items, so this entry adds nothing to the
            // output.
            await cache.ListRightPushAsync(GetConsoleCacheKey(job.JobId), "");
            await cache.ExpireAsync(GetConsoleCacheKey(job.JobId), BuildCacheItemTimeout);
            // The counter starts at 0, and WriteConsole adds each batch's character count to it.
            await cache.AddAsync(GetConsoleSizeCacheKey(job.JobId), "0", BuildCacheItemTimeout);

            // Marked running last, so WriteConsole accepts output only after the list and the
            // counter exist.
            await SetJobAsRunning(job.JobId);
        }

        public async Task FinishJob(Job job, Action<StringBuilder> preprocessLog = null)
        {
            System.Diagnostics.Trace.TraceInformation("JobService.FinishJob: jobId={0}", job.JobId);

            // move console and messages to the blob storage

            var consoleContents = LoadConsoleDataFromCache(job.JobId);
            // The console is read before its cache keys are removed below. Null means the list
            // held no non-empty entries, and in that case no blobs are written.
            if (consoleContents != null)
            {
                // The callback edits the same builder before both writes, so the console blob and
                // the log derived from it carry the same changes.
                preprocessLog?.Invoke(consoleContents);

                await SaveTextToBlob(job.ConsoleFileName, consoleContents.ToString());
                await SaveTextToBlob(job.LogFileName, ConvertConsoleToLog(consoleContents.ToString()));
            }

            await cache.RemoveAsync(GetConsoleCacheKey(job.JobId));
            await cache.RemoveAsync(GetConsoleSizeCacheKey(job.JobId));

            // Read while the message keys still exist, so the list and counts come from the cache;
            // those keys are removed only after storage and the job row are saved.
            var counters = GetMessages(job);
            var jobDetailsStorageService = jobDetailsStorageServiceFactory.GetService(job);
            jobDetailsStorageService.AddMessages(job.JobId, counters.List);

            job.MessagesTotal = counters.Total;
            job.MessagesError = counters.Errors;
            Save();

            System.Diagnostics.Trace.TraceInformation("JobService.FinishJob: Job '{0}' details saved to database", job.JobId);

            await cache.RemoveAsync(JobMessagesCacheKey(job.JobId));
            await cache.RemoveAsync(JobMessageCountersCacheKey(job.JobId));

            System.Diagnostics.Trace.TraceInformation("JobService.FinishJob: Job '{0}' messages and counters cache cleaned up", job.JobId);
        }
        #endregion

        #region Console

        /// <summary>
        /// Returns false without writing once the running flag is gone, whether because the job
        /// finished or because the flag expired.
        /// </summary>
        public async Task<bool> WriteConsole(string jobId, IList<JobWriteConsoleCommand> commands)
        {
            if (!await IsJobRunning(jobId))
            {
                return false;
            }

            string consoleCacheKey = GetConsoleCacheKey(jobId);
            string consoleSizeCacheKey = GetConsoleSizeCacheKey(jobId);

            int batchSize = 0;

            // array of serialized lines to add
            string[] cmds = new string[commands.Count];
            // Each command becomes one JSON string, and the batch size is the sum of their lengths
            // in characters.
            for (int i = 0; i < commands.Count; ++i)
            {
                cmds[i] = JsonUtility.Serialize(commands[i]);
                batchSize += cmds[i].Length;
            }

            await cache.ListRightPushAsync(
                consoleCacheKey,
                cmds);

            long cacheSize = await cache.IncrementAsync(consoleSizeCacheKey, batchSize);

            // Trims the oldest entries until the counter drops below the limit. For example, with
            // the default 8,388,608 and a counter at 8,388,700, entries are popped from the left
            // and their lengths subtracted until the counter is under 8,388,608. The empty entry
            // from StartJob subtracts nothing.
            while (cacheSize >= MaxBuildLogSizeBytes)
            {
                var firstItem = await cache.ListLeftPopAsync(consoleCacheKey);
                cacheSize = await cache.IncrementAsync(consoleSizeCacheKey, -firstItem.Length);
            }

            return true;
        }

        /// <summary>
        /// Returns the comma-joined cache form while entries exist, otherwise the console blob, and
        /// an empty string when neither exists.
        /// </summary>
        public async Task<string> GetConsoleContents(Job job)
        {
            string contents = null;
            var sb = LoadConsoleDataFromCache(job.JobId);
            if (sb != null)
            {
                contents = sb.ToString();
            }
            else
            {
                contents = await LoadTextFromBlob(job.ConsoleFileName);
            }

            return contents ?? "";
        }

        /// <summary>
        /// A job without a log file name gets its log built from its console contents. Otherwise
        /// the cache is used while it has data and the stored log blob after that, which gives null
        /// if the blob is missing.
        /// </summary>
        public async Task<string> GetLogContents(Job job)
        {
            if (job.LogFileName == null)
            {
                var consoleContents = await GetConsoleContents(job);
                return ConvertConsoleToLog(consoleContents);
            }

            var sb = LoadConsoleDataFromCache(job.JobId);
            if (sb != null && sb.Length > 0)
            {
                return ConvertConsoleToLog(sb.ToString());
            }

            return await LoadTextFromBlob(job.LogFileName);
        }

        /// <summary>
        /// On a cache miss the blob is loaded and cached for an hour; when the blob does not exist,
        /// null is returned and nothing is cached.
        /// </summary>
        public async Task<string> GetJobConfigurationJson(Job job)
        {
            string cacheKey = GetJobConfigCacheKey(job.JobId);
            string configJson = await cache.GetChunkedAsync(cacheKey);

            if (configJson == null)
            {
                configJson = await LoadTextFromBlob(job.ConfigFileName);
                if (configJson != null)
                {
                    await cache.AddChunkedAsync(cacheKey, configJson, TimeSpan.FromHours(1));
                }
            }

            return configJson;
        }

        public async Task SaveJobConfigurationJson(Job job, string configJson)
        {
            // The blob is written first, so the cached copy is refreshed only after storage holds
            // the same text.
            await SaveTextToBlob(job.ConfigFileName, configJson);

            string cacheKey = GetJobConfigCacheKey(job.JobId);
            await cache.AddChunkedAsync(cacheKey, configJson, TimeSpan.FromHours(1));
        }

        #region private

        /// <summary>
        /// Takes the comma-joined cache form, parses it as a JSON array of items, and rebuilds text
        /// lines from the items' t values, each line prefixed with [dt].
        /// </summary>
        private string ConvertConsoleToLog(string console)
        {
            if (String.IsNullOrEmpty(console) || console.Length < 1)
            {
                return console;
            }

            // remove last comma
            if ((console.Length > 0) && (console[console.Length - 1] == ','))
            {
                console = console.Substring(0, console.Length - 1);
            }

            // For example, "{...},{...}," becomes "[{...},{...}]" once the trailing comma is
            // dropped.
            JToken logJson = JsonUtility.Deserialize<JToken>("[" + console + "]");

            // regexp to remove Ansi Color Codes from log
            var colorRegex = new Regex(@"[\u001b\u009b][\[\]()#;?]*(?:[0-9]{1,4}(?:;[0-9]{0,4})*)?[0-9A-ORZcf-nqry=><\a]", RegexOptions.Compiled);

            var log = new StringBuilder();
            var buffer = new StringBuilder();
            string dt = null;
            // prev carries across items, so a CR at the end of one item followed by text at the
            // start of the next still splits the line. The time stamp written is that of the item
            // in which the line ends.
            char prev = '\0';
            foreach (var item in logJson)
            {
                string s = item.Value<string>("t"); // content
                if (String.IsNullOrEmpty(s))
                {
                    continue;
                }

                string currentDt = item.Value<string>("dt"); // time stamp
                if (dt != currentDt)
                {
                    dt = currentDt;
                }

                for (int i = 0; i < s.Length; ++i)
                {
                    char c = s[i];
                    if ((c == '\n') || ((prev == '\r') && (c != '\r') && (c != '\n'))) // 2nd conditions deals with the case when '\r' was met and then something else - we need to start new line
                    {
                        // A CR stays in the buffer, so after it only "\n" is added; either way
                        // each written line ends with CR LF, for example "ab\n" and "ab\r\n" both
                        // give "[dt] ab\r\n". For "ab\rz", z triggers writing "[dt] ab\r\n" and
                        // then starts the next buffer.
                        log.AppendFormat("[{0}] ", dt)
                            .Append(colorRegex.Replace(buffer.ToString(), "").Replace("\x17", ""))
                            .Append(prev == '\r' ? "\n" : "\r\n");
                        buffer.Clear();
                        if (c != '\n')
                        {
                            buffer.Append(c);
                        }
                    }
                    else
                    {
                        buffer.Append(c);
                    }

                    prev = c;
                }
            }

            return log.ToString();
        }

        /// <summary>
        /// Joins the non-empty cached entries, putting a comma after each, so {a} and {b} give
        /// "{a},{b},". It returns null rather than an empty builder so callers can fall back to
        /// blob storage.
        /// </summary>
        private StringBuilder LoadConsoleDataFromCache(string jobId)
        {
            // load from cache
            string cacheKey = GetConsoleCacheKey(jobId);
            StringBuilder sb = new StringBuilder();
            foreach (var item in cache.ListGet(cacheKey, CONSOLE_READ_BATCH_SIZE))
            {
                if (!String.IsNullOrEmpty(item))
                {
                    sb.Append(item)
                      .Append(",");
                }
            }

            if (sb.Length == 0)
            {
                return null;
            }

            return sb;
        }

        /// <summary>
        /// Copies the blob into memory in 16 KB chunks and decodes it only when the copy is
        /// complete, so a UTF-8 character split across chunks still decodes correctly. A missing
        /// file gives null rather than an exception.
        /// </summary>
        private async Task<string> LoadTextFromBlob(string fileName)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                using (Stream blobStream = await ArtifactStorageService.ReadFile(fileName))
                {
                    byte[] buffer = new byte[16 * 1024];
                    using (MemoryStream ms = new MemoryStream())
                    {
                        int read;
                        while ((read = await blobStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await ms.WriteAsync(buffer, 0, read);
                        }

                        sb.Append(Encoding.UTF8.GetString(ms.ToArray()));
                    }
                }

                return sb.ToString();
            }
            catch(CloudFileNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Encodes the text as UTF-8 and copies it into the created file in 16 KB chunks; both
        /// streams are disposed when the copy ends.
        /// </summary>
        private async Task SaveTextToBlob(string fileName, string data)
        {
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(data)))
            using (Stream blobStream = await ArtifactStorageService.CreateFile(fileName))
            {
                byte[] buffer = new byte[16 * 1024];
                int read;
                while ((read = await ms.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await blobStream.WriteAsync(buffer, 0, read);
                }
            }
        }

        #endregion

        /// <summary>
        /// Removes only the configuration blob; the cached copy under the config key stays until
        /// its hour runs out.
        /// </summary>
        public async Task DeleteJobConfiguration(Job job)
        {
            System.Diagnostics.Trace.TraceInformation("JobService.DeleteJobConfiguration: Deleting job '{0}' configuration", job.JobId);

            await ArtifactStorageService.DeleteFileAsync(job.ConfigFileName, CancellationToken.None);
        }

        private string GetConsoleCacheKey(string jobId)
        {
            return String.Format(JOB_CONSOLE_KEY, jobId);
        }

        private string GetConsoleSizeCacheKey(string jobId)
        {
            return String.Format(JOB_CONSOLE_SIZE_KEY, jobId);
        }

        private string GetJobConfigCacheKey(string jobId)
        {
            return String.Format(JOB_CONFIG_KEY, jobId);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Commits through the shared unit of work, so callers change the job's fields first and
        /// then call this.
        /// </summary>
        private void Save()
        {
            unitOfWork.Commit();
        }

        #endregion
    }
}
