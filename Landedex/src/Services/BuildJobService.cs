/*
 * Coordinates the lifecycle of a build job's details: its configuration, log messages, compilation
 * messages, test results and artifacts. While a job runs, incoming messages, tests and artifact
 * counters are written to the shared cache under per-job keys, and subscribed clients are notified
 * through the build job and project event sinks. Readers take counters and lists from the cache
 * while those keys exist. Otherwise they use zeros for jobs that are not yet completed, or the
 * totals stored on the job entity. FinishJob must run at the end: it copies cached lists into job
 * details storage, saves the counters on the job, and then deletes the cache keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Utilities;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NuGet.Packaging.Core;
using NuGet.Versioning;

namespace Landedex.Services
{
    /// <summary>
    /// Most public write paths (AddMessage, AddCompilationMessage, AddTests, UpdateTests,
    /// PushLogEventsBatch) do nothing unless the job service reports the job as running. Late data
    /// for a finished job is therefore dropped silently.
    /// </summary>
    public class BuildJobService : IBuildJobService
    {
        /// <summary>
        /// Used both as the chunk size for reading and deleting cached tests and as the character
        /// limit for a test's Framework in ValidateTestsData.
        /// </summary>
        public const int ITEMS_BATCH_SIZE = 100;
        /// <summary>
        /// Time-to-live applied to per-job cache keys. It is read from the
        /// System.MaximumJobTimeoutMinutes setting on first use, not at construction.
        /// </summary>
        private readonly Lazy<TimeSpan> _buildCacheItemTimeout;

        private IAccountService accountService;
        private IAccountQuotasService accountQuotasService;
        private IApplicationSettings appSettings;
        private IJobService jobService;
        private IBuildJobRepository buildJobRepository;
        private IArtifactStorageConfigurationService artifactStorageConfigurationService;
        private ICacheService cache;
        private IBuildJobEvents buildJobEvents;
        private IProjectEvents projectEvents;
        private IUnitOfWork unitOfWork;        
        private IEncryptionService encryptionService;
        private ISystemSettingsService systemSettings;
        private IBuildJobTestRepository testRepository;
        private IJobMessageRepository jobMessageRepository;
        private IBuildJobCompilationMessageRepository compilationMessageRepository;
        private INuGetServiceV2 nugetService;
        private IJobDetailsStorageServiceFactory jobDetailsStorageServiceFactory;
        private IQueueingService queueService;

        /// <summary>
        /// Forces the lazy parse. A missing or non-integer setting throws here, at the first cache
        /// write that needs an expiry, not when the service is created.
        /// </summary>
        private TimeSpan BuildCacheItemTimeout => _buildCacheItemTimeout.Value;

        public BuildJobService(
            IAccountService accountService,
            IAccountQuotasService accountQuotasService,
            IApplicationSettings appSettings,
            IJobService jobService,
            IBuildJobRepository buildJobRepository,
            IArtifactStorageConfigurationService artifactStorageConfigurationService,
            IBuildJobEvents buildJobEvents,
            IProjectEvents projectEvents,
            ICacheService cache,
            IUnitOfWork unitOfWork,
            IEncryptionService encryptionService,
            ISystemSettingsService systemSettings,
            IBuildJobTestRepository testRepository,
            IJobMessageRepository jobMessageRepository,
            IBuildJobCompilationMessageRepository compilationMessageRepository,
            INuGetServiceV2 nugetService,
            IJobDetailsStorageServiceFactory jobDetailsStorageServiceFactory,
            IQueueingService queueService)
        {
            this.accountService = accountService;
            this.accountQuotasService = accountQuotasService;
            this.appSettings = appSettings;
            this.jobService = jobService;
            this.buildJobRepository = buildJobRepository;
            this.artifactStorageConfigurationService = artifactStorageConfigurationService;
            this.buildJobEvents = buildJobEvents;
            this.projectEvents = projectEvents;
            this.cache = cache;
            this.unitOfWork = unitOfWork;
            this.encryptionService = encryptionService;
            this.systemSettings = systemSettings;
            this.testRepository = testRepository;
            this.jobMessageRepository = jobMessageRepository;
            this.compilationMessageRepository = compilationMessageRepository;
            this.jobDetailsStorageServiceFactory = jobDetailsStorageServiceFactory;
            this.nugetService = nugetService;
            this.queueService = queueService;

            // int.Parse runs inside the Lazy factory, so a setting of "60" gives a 60-minute
            // expiry for every cache key this instance sets afterwards.
            _buildCacheItemTimeout = new Lazy<TimeSpan>(() =>
                TimeSpan.FromMinutes(int.Parse(appSettings.GetSetting("System.MaximumJobTimeoutMinutes"))));
        }

        public BuildJobModel ToListModel(BuildJob job)
        {
            return new BuildJobModel
            {
                JobId = job.JobId,
                Name = job.Job.Name,
                Started = job.Job.Started, 
                Finished = job.Job.Finished,
            };
        }

        /// <summary>
        /// Builds the full model by combining the list fields with counters from three sources.
        /// Message counts come from the job service, while compilation, test and artifact counts
        /// come from this class's counter methods. Each of those reads the cache while the job is
        /// live and the entity totals after completion.
        /// </summary>
        public async Task<BuildJobModel> ToModel(BuildJob job)
        {
            BuildJobModel model = ToListModel(job);
            // A job without a worker image id is reported as Windows. The image's OsType is only
            // read when the id is set.
            model.OsType = job.BuildWorkerImageId.HasValue ? job.BuildWorkerImage.OsType : "Windows";

            var messageCounters = jobService.GetMessageCounters(job.Job);
            model.MessagesCount = messageCounters.Total;

            var compilationMessages = GetCompilationMessageCounters(job);
            model.CompilationMessagesCount = compilationMessages.Total;
            model.CompilationErrorsCount = compilationMessages.Errors;
            model.CompilationWarningsCount = compilationMessages.Warnings;

            // This is the only awaited counter. Test counters use the async cache calls, while
            // compilation and artifact counters use the synchronous ones.
            var tests = await GetTestCounters(job);
            model.TestsCount = tests.Total;
            model.PassedTestsCount = tests.Passed;
            model.FailedTestsCount = tests.Failed;
            
            var artifacts = GetArtifactCounters(job);
            model.ArtifactsCount = artifacts.Total;

            model.Status = job.Job.Status;
            model.Created = job.Job.Created;
            model.Updated = job.Job.Updated;

            return model;
        }

        public BuildJobCompilationMessageModel ToModel(BuildJobCompilationMessage message)
        {
            return new BuildJobCompilationMessageModel
            {
                Category = message.Category,
                Message = message.Message,
                Details = message.Details,
                FileName = message.FileName,
                Line = message.Line,
                Column = message.Column,
                ProjectName = message.ProjectName,
                ProjectFileName = message.ProjectFileName,
                Created = message.Created
            };
        }

        public BuildJobTestModel ToModel(BuildJobTest test)
        {
            return new BuildJobTestModel()
            {
                BuildJobTestId = test.BuildJobTestId,
                Created = test.Created,
                Duration = test.Duration,
                ErrorMessage = test.ErrorMessage,
                ErrorStackTrace = test.ErrorStackTrace,
                FileName = test.FileName,
                Framework = test.Framework,
                Name = test.Name,
                Outcome = test.Outcome,
                StdErr = test.StdErr,
                StdOut = test.StdOut,
                Updated = test.Updated
            };
        }

        public ArtifactModel ToModel(Artifact artifact)
        {
            return new ArtifactModel
            {
                FileName = artifact.FileName,
                Name = artifact.Name,
                Type = artifact.Type,
                Size = artifact.Size,
                Created = artifact.Created
            };
        }

        public BuildJob GetJob(string jobId)
        {
            return buildJobRepository.GetMany(j => j.JobId == jobId).FirstOrDefault();
        }

        /// <summary>
        /// Eagerly loads the build, project and project access rights, so callers can check
        /// permissions without extra lazy loads. GetJob loads none of these, and
        /// GetBuildJobConfiguration dereferences job.Build.Project.
        /// </summary>
        public BuildJob GetJobWithProject(string jobId)
        {
            return buildJobRepository.GetMany(j => j.JobId == jobId)
                .Include(j => j.Build)
                .Include(j => j.Build.Project)
                .Include(j => j.Build.Project.AccessRights)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns build job configuration
        /// </summary>
        public async Task<BuildConfigurationModel> GetBuildJobConfiguration(BuildJob job, bool encrypted = false)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }

            // The stored configuration is raw JSON, and secure values in it are still encrypted at
            // this point.
            var configurationJson = await jobService.GetJobConfigurationJson(job.Job);

            BuildConfigurationModel model = null;

            try
            {
                model = JsonUtility.Deserialize<BuildConfigurationModel>(configurationJson);
            }
            catch (Exception e)
            {
                // Any deserialization failure becomes a BuildException with a user-facing text,
                // and the original exception is kept as the inner exception.
                throw new BuildException("Error reading build job configuration. Please contact LandeDex support team.", e);
            }

            // With encrypted set to true, the model is returned exactly as stored, with secure
            // values still in their encrypted form.
            if (!encrypted)
            {
                // Secure variables are released for non-PR builds, or for PRs when the project
                // allows it. They are also released for PRs whose head repository equals the
                // project's repository, if the same-repo flag is set. Example: a PR from a fork,
                // with only the same-repo flag on, gets false, so every encrypted variable is
                // blanked.
                bool enableSecureVariablesInPR = string.IsNullOrEmpty(job.Build.PullRequestId)
                    || job.Build.Project.EnableSecureVariablesInPullRequests
                    || (job.Build.Project.EnableSecureVariablesInPullRequestsFromSameRepo
                        && job.Build.Project.RepositoryName.Equals(job.Build.PullRequestHeadRepository));

                // Deployment provider settings use a separate, simpler rule with no
                // same-repository exception: they are decrypted for non-PR builds, or when the
                // project enables deployment in pull requests.
                bool enableDeploymentSettingsInPR = string.IsNullOrEmpty(job.Build.PullRequestId)
                    || job.Build.Project.EnableDeploymentInPullRequests;

                string encryptionKey = accountService.GetEncryptionKey(job.Build.Project.Account);

                // Decryption uses the owning account's key. Any decrypt failure yields an empty
                // string instead of an exception, so a corrupt value becomes blank and does not
                // stop the build configuration from loading.
                Func<string, string> decryptSettingValue = data =>
                {
                    try
                    {
                        return encryptionService.Decrypt(encryptionKey, data);
                    }
                    catch
                    {
                        return "";
                    }
                };

                // Only values flagged IsEncrypted are touched. Plain values pass through unchanged
                // whatever the PR rules say.
                foreach (var envVariable in model.EnvironmentVariables)
                {
                    if (!envVariable.Value.IsEncrypted)
                    {
                        continue;
                    }

                    envVariable.Value.Value = enableSecureVariablesInPR ? decryptSettingValue(envVariable.Value.Value) : "";
                }

                // Matrix variable groups follow the same rule as top-level environment variables,
                // and both use enableSecureVariablesInPR.
                foreach (var envVariableGroup in model.EnvironmentVariablesMatrix)
                {
                    foreach (var envVariable in envVariableGroup.Variables)
                    {
                        if (!envVariable.Value.IsEncrypted)
                        {
                            continue;
                        }

                        envVariable.Value.Value = enableSecureVariablesInPR ? decryptSettingValue(envVariable.Value.Value) : "";
                    }
                }

                // Deployment settings are gated by enableDeploymentSettingsInPR, not by the
                // secure-variables flag. A PR may therefore get secure variables but blank
                // deployment secrets, or the reverse.
                foreach (var deploySettings in model.Deployments)
                {
                    foreach (var nameValue in deploySettings.ProviderSettings)
                    {
                        if (!nameValue.Value.IsEncrypted)
                        {
                            continue;
                        }

                        nameValue.Value.Value = enableDeploymentSettingsInPR ? decryptSettingValue(nameValue.Value.Value) : "";
                    }
                }

                // Notifications is the only collection checked for null here. Each notification
                // decodes its own settings through the same decrypt delegate, and no PR rule is
                // applied to notifications.
                if (model.Notifications != null)
                {
                    foreach (var notification in model.Notifications)
                    {
                        notification.Settings.Decode(decryptSettingValue);
                    }
                }
            }

            return model;
        }      

        /// <summary>
        /// Returns counters plus the message list. The list comes from the cache while the messages
        /// key exists, otherwise from job details storage, which is where FinishJob moves the
        /// messages.
        /// </summary>
        public BuildJobCompilationMessagesModel GetCompilationMessages(BuildJob job)
        {
            string messagesCacheKey = CompilationMessagesCacheKey(job.JobId);

            var messages = GetCompilationMessageCounters(job);

            // The messages list key and the counters key are checked separately, so counters and
            // list can come from different sources if only one key remains.
            if (cache.Exists(messagesCacheKey))
            {
                messages.List = cache.ListGet<BuildJobCompilationMessageModel>(messagesCacheKey, BuildJobService.ITEMS_BATCH_SIZE);
            }
            else
            {
                var jobDetailsStorage = this.jobDetailsStorageServiceFactory.GetService(job.Job);
                messages.List = jobDetailsStorage.GetCompilationMessages(job.JobId);
            }            

            return messages;
        }

        /// <summary>
        /// Reads the counters in three tiers: the cache hash while it exists, zeros for a job not
        /// yet completed with no cached messages, and otherwise the totals saved on the job.
        /// </summary>
        public BuildJobCompilationMessagesModel GetCompilationMessageCounters(BuildJob job)
        {
            string countersCacheKey = CompilationMessageCountersCacheKey(job.JobId);
                        
            var messages = new BuildJobCompilationMessagesModel();

            if (cache.Exists(countersCacheKey))
            {
                // The returned array follows the order of the field names passed, so index 0 is
                // Total, 1 is Errors and 2 is Warnings.
                var counters = cache.HashGetCounters(countersCacheKey, "Total", "Errors", "Warnings");

                messages.Total = counters[0];
                messages.Errors = counters[1];
                messages.Warnings = counters[2];
            }
            else if (!BuildStatus.IsCompleted(job.Job.Status))
            {
                // A running job whose counters key does not exist yet has produced no compilation
                // messages, so the counters are zero and the database is not queried.
                messages.Total = 0;
                messages.Errors = 0;
                messages.Warnings = 0;
            }
            else
            {
                // load counters from db
                messages.Total = job.CompilationMessagesTotal.HasValue ? job.CompilationMessagesTotal.Value : job.CompilationMessages.Count;
                // If a saved total is null, the count falls back to counting the loaded
                // CompilationMessages collection by exact category text. Only "error" and
                // "warning" are counted, and other categories count toward Total alone.
                messages.Errors = job.CompilationMessagesError.HasValue ? job.CompilationMessagesError.Value : job.CompilationMessages.Count(m => m.Category == "error");
                messages.Warnings = job.CompilationMessagesWarning.HasValue ? job.CompilationMessagesWarning.Value : job.CompilationMessages.Count(m => m.Category == "warning");
            }

            return messages;
        }

        /// <summary>
        /// Stores a log message and pushes it to subscribed clients, only while the job is running.
        /// The true flag passed to the job service differs from the false used in
        /// AddFinishedJobMessage.
        /// </summary>
        public async Task AddMessage(string jobId, JobMessageModel messageData)
        {
            if (await jobService.IsJobRunning(jobId))
            {
                await jobService.AddMessage(jobId, messageData, true);            

                // push message to subscribed clients                    
                await buildJobEvents.MessageAdded(jobId, new BuildJobMessageAddedEventArgs()
                {
                    JobId = jobId,
                    Message = messageData
                });
            }
        }

        /// <summary>
        /// Unlike AddMessage, this always records the message. It goes through the running-job path
        /// if the job is still running, and otherwise is appended to the finished job. Clients are
        /// notified in both cases.
        /// </summary>
        private async Task AddFinishedJobMessage(BuildJob job, JobMessageModel messageData)
        {
            if (await jobService.IsJobRunning(job.JobId))
            {
                await jobService.AddMessage(job.JobId, messageData, false);
            }
            else
            {
                jobService.AddFinishedJobMessage(job.Job, messageData);
            }            

            // push message to subscribed clients                    
            await buildJobEvents.MessageAdded(job.JobId, new BuildJobMessageAddedEventArgs()
            {
                JobId = job.JobId,
                Message = messageData
            });
        }

        /// <summary>
        /// Only while the job is running, the message is truncated and cached, and then broadcast.
        /// The broadcast carries the same model instance, already truncated by the internal method.
        /// </summary>
        public async Task AddCompilationMessage(string jobId, BuildJobCompilationMessageModel messageData)
        {
            if (await jobService.IsJobRunning(jobId))
            {
                await AddCompilationMessageInternal(jobId, messageData);

                // push message to subscribed clients                    
                await buildJobEvents.CompilationMessageAdded(jobId, new BuildJobCompilationMessageAddedEventArgs()
                {
                    JobId = jobId,
                    Message = messageData
                });
            }
        }

        /// <summary>
        /// Truncates the message fields to fixed column limits, then appends the message to the
        /// per-job cache list and bumps the hash counters. The model passed in is modified in
        /// place.
        /// </summary>
        private async Task AddCompilationMessageInternal(string jobId, BuildJobCompilationMessageModel message)
        {
            string messagesCacheKey = CompilationMessagesCacheKey(jobId);
            string countersCacheKey = CompilationMessageCountersCacheKey(jobId);

            // Limits are 30 characters for Category, 500 for Message, 1000 for Details and 300 for
            // the file and project names. Example: a 650-character Message keeps its first 500
            // characters.
            if (message.Category != null && message.Category.Length > 30)
            {
                message.Category = message.Category.Substring(0, 30);
            }

            if (message.Message != null && message.Message.Length > 500)
            {
                message.Message = message.Message.Substring(0, 500);
            }

            if (message.Details != null && message.Details.Length > 1000)
            {
                message.Details = message.Details.Substring(0, 1000);
            }

            if (message.FileName != null && message.FileName.Length > 300)
            {
                message.FileName = message.FileName.Substring(0, 300);
            }

            if (message.ProjectName != null && message.ProjectName.Length > 300)
            {
                message.ProjectName = message.ProjectName.Substring(0, 300);
            }

            if (message.ProjectFileName != null && message.ProjectFileName.Length > 300)
            {
                message.ProjectFileName = message.ProjectFileName.Substring(0, 300);
            }

            // The message is appended to the list before the counters are changed, so the list can
            // briefly hold one entry more than Total.
            await cache.ListAddAsync(messagesCacheKey, message);

            // HashIncrementAsync returns the new Total. Every message raises Total, and Errors or
            // Warnings rise only for the exact lowercase categories "error" and "warning".
            var totalCount = await cache.HashIncrementAsync(countersCacheKey, "Total", 1);

            if (message.Category == "error")
            {
                await cache.HashIncrementAsync(countersCacheKey, "Errors", 1);
            }
            else if (message.Category == "warning")
            {
                await cache.HashIncrementAsync(countersCacheKey, "Warnings", 1);
            }

            // set expiration after the first message is added
            if (totalCount == 1)
            {
                // Expiry is set only when Total first reaches 1. Later messages do not extend it,
                // so both keys expire BuildCacheItemTimeout after the first message unless
                // FinishJob removes them earlier.
                await cache.ExpireAsync(messagesCacheKey, BuildCacheItemTimeout);
                await cache.ExpireAsync(countersCacheKey, BuildCacheItemTimeout);
            }
        }

        /// <summary>
        /// The job id is embedded in the key. FinishJob and the readers rebuild the same string to
        /// find these items.
        /// </summary>
        private string CompilationMessagesCacheKey(string jobId)
        {
            return string.Format("build_job_compilation_messages_{0}", jobId);
        }

        private string CompilationMessageCountersCacheKey(string jobId)
        {
            return string.Format("build_job_compilation_message_counters_{0}", jobId);
        }

        /// <summary>
        /// Assembles the test list from the cache while the set of test keys exists. Each stored
        /// test is overlaid with its "-updated" entry, if any, field by field. Once the set is
        /// gone, the list comes from job details storage.
        /// </summary>
        public async Task<BuildJobTestsModel> GetTests(BuildJob job)
        {
            string testsCacheKey = TestsCacheKey(job.JobId);

            var result = await GetTestCounters(job);


            if (await cache.ExistsAsync(testsCacheKey))
            {
                // The set holds the cache keys of individual tests, not the tests themselves. Each
                // key has the form test-{jobId}-{Name}-{FileName}.
                var testKeys = await cache.SetGetValuesAsync(testsCacheKey);

                result.List = new List<BuildJobTestModel>();

                foreach (var batch in testKeys.Batch(ITEMS_BATCH_SIZE))
                {
                    var keys = batch.ToList();

                    var addedTests = await cache.GetObjectsAsync<BuildJobTestModel>(keys);
                    // Updated keys are derived from the same ordered keys, so updatedTests[i]
                    // belongs to addedTests[i]. The loop relies on this positional pairing.
                    var updatedTests = await cache.GetObjectsAsync<BuildJobTestModel>(keys.Select(testKey => UpdatedTestCacheKey(testKey)));

                    for (int i = 0; i < addedTests.Count; i++)
                    {
                        var test = addedTests[i];
                        var updatedTest = updatedTests[i];

                        // A test key whose added entry is missing, for example after expiry or
                        // when only an update was received, is left out of the list. Any update
                        // for it is ignored too.
                        if (test == null)
                        {
                            continue;
                        }

                        result.List.Add(test);

                        if (updatedTest == null)
                        {
                            continue;
                        }

                        // Only non-null or set fields of the update overwrite the original. An
                        // update that carries just Outcome "passed" and a Duration keeps the
                        // original name, file and output.
                        if (updatedTest.Outcome != null)
                        {
                            test.Outcome = updatedTest.Outcome;
                        }

                        if (updatedTest.Duration.HasValue)
                        {
                            test.Duration = updatedTest.Duration;
                        }

                        if (updatedTest.FileName != null)
                        {
                            test.FileName = updatedTest.FileName;
                        }

                        if (updatedTest.Framework != null)
                        {
                            test.Framework = updatedTest.Framework;
                        }

                        if (updatedTest.ErrorMessage != null)
                        {
                            test.ErrorMessage = updatedTest.ErrorMessage;
                        }

                        if (updatedTest.ErrorStackTrace != null)
                        {
                            test.ErrorStackTrace = updatedTest.ErrorStackTrace;
                        }

                        if (updatedTest.StdOut != null)
                        {
                            test.StdOut = updatedTest.StdOut;
                        }

                        if (updatedTest.StdErr != null)
                        {
                            test.StdErr = updatedTest.StdErr;
                        }
                    }
                }                
            }
            else
            {
                // When the tests set is absent, either the job never reported tests or FinishJob
                // has already moved them to job details storage.
                var jobDetailsStorage = this.jobDetailsStorageServiceFactory.GetService(job.Job);                                    
                result.List = jobDetailsStorage.GetTests(job.JobId);                
            }         

            return result;
        }

        /// <summary>
        /// Same three-tier scheme as the compilation counters, using Total, Passed and Failed. A
        /// completed job with null saved totals counts the loaded Tests collection by exact outcome
        /// "passed" or "failed".
        /// </summary>
        public async Task<BuildJobTestsModel> GetTestCounters(BuildJob job)
        {
            string countersCacheKey = TestCountersCacheKey(job.JobId);

            BuildJobTestsModel result = new BuildJobTestsModel();


            // The async existence check and read are separate calls, so the key could expire
            // between them.
            if (await cache.ExistsAsync(countersCacheKey))
            {
                var counters = await cache.HashGetCountersAsync(countersCacheKey, "Total", "Passed", "Failed");

                result.Total = counters[0];
                result.Passed = counters[1];
                result.Failed = counters[2];
            }
            else if (!BuildStatus.IsCompleted(job.Job.Status))
            {
                result.Total = 0;
                result.Passed = 0;
                result.Failed = 0;
            }
            else
            {
                // load counters from db
                result.Total = job.TestsTotal.HasValue ? job.TestsTotal.Value : job.Tests.Count;
                result.Passed = job.TestsPassed.HasValue ? job.TestsPassed.Value : job.Tests.Count(m => m.Outcome == "passed");
                result.Failed = job.TestsFailed.HasValue ? job.TestsFailed.Value : job.Tests.Count(m => m.Outcome == "failed");            
            }                

            return result;
        }              

        private string TestsCacheKey(string jobId)
        {
            return string.Format("build_job_tests_{0}", jobId);
        }

        private string TestCountersCacheKey(string jobId)
        {
            return string.Format("build_job_test_counters_{0}", jobId);
        }

        /// <summary>
        /// A test is identified by job, name and file name. Two reports with the same name and file
        /// map to one cache key and count as one entry in the tests set.
        /// </summary>
        private string AddedTestCacheKey(string jobId, BuildJobTestModel test)
        {
            return string.Format("test-{0}-{1}-{2}", jobId, test.Name, test.FileName);
        }

        /// <summary>
        /// Updates are stored beside the original under the original key plus "-updated", so they
        /// can be overlaid without rewriting the added entry.
        /// </summary>
        private string UpdatedTestCacheKey(string testKey)
        {
            return string.Format("{0}-updated", testKey);
        }

        /// <summary>
        /// A null array is rejected even when the job is not running. Other input is stored and
        /// broadcast only while the job is running.
        /// </summary>
        public async Task AddTests(string jobId, BuildJobTestModel[] testsData)
        {
            if (testsData == null)
            {
                throw new ArgumentNullException("testsData");
            }

            if (await jobService.IsJobRunning(jobId))
            {                
                await AddTestsInternal(jobId, testsData);
                   
                // push message to subscribed clients                    
                await buildJobEvents.TestsAdded(jobId, new BuildJobTestEventArgs()
                {
                    JobId = jobId,
                    Tests = testsData
                });
            }
        }

        /// <summary>
        /// Stores each test under its own key, registers the keys in the per-job set, bumps the
        /// counters, refreshes expiry and publishes the new totals to the project's listeners. The
        /// input is enumerated several times, so it must be re-enumerable.
        /// </summary>
        private async Task AddTestsInternal(string jobId, IEnumerable<BuildJobTestModel> testsData)
        {
            string testsCacheKey = TestsCacheKey(jobId);
            string countersCacheKey = TestCountersCacheKey(jobId);

            // Truncation runs before the keys are built, so the cache key uses the truncated Name
            // and FileName, matching what GetTests later reads.
            ValidateTestsData(testsData);

            List<string> testKeys = new List<string>();

            foreach (var test in testsData)
            {
                string testKey = AddedTestCacheKey(jobId, test);
                await cache.AddAsync(testKey, test, BuildCacheItemTimeout);
                testKeys.Add(testKey);
            }

            // Total grows by the count that SetAddAsync returns, not by the batch size. Counts for
            // Passed and Failed come straight from the batch contents.
            var totalCount = await cache.SetAddAsync(testsCacheKey, testKeys.ToArray());

            var totalTests = await cache.HashIncrementAsync(countersCacheKey, "Total", (int)totalCount);
            var passedTests = await cache.HashIncrementAsync(countersCacheKey, "Passed", testsData.Count(test => test.Outcome == "passed"));
            var failedTests = await cache.HashIncrementAsync(countersCacheKey, "Failed", testsData.Count(test => test.Outcome == "failed"));

            // Unlike compilation messages, every test batch resets the expiry of the set and
            // counter keys. The individual test entries keep their own expiry from AddAsync.
            await cache.ExpireAsync(testsCacheKey, BuildCacheItemTimeout);
            await cache.ExpireAsync(countersCacheKey, BuildCacheItemTimeout);

            // The project id comes from a one-hour cached lookup. If the job no longer exists, the
            // counters are still updated but no project event is raised.
            var job = await GetBuildJobCachedData(jobId);
            if (job != null)
            {
                await projectEvents.BuildJobTestCountersUpdated(job.ProjectId, new BuildJobTestCountersUpdatedArgs()
                {
                    JobId = jobId,
                    Total = totalTests,
                    Passed = passedTests,
                    Failed = failedTests
                });
            }
        }        

        /// <summary>
        /// Mirrors AddTests, but it routes to UpdateTestsInternal and broadcasts a TestsUpdated
        /// event instead.
        /// </summary>
        public async Task UpdateTests(string jobId, BuildJobTestModel[] testsData)
        {
            if (testsData == null)
            {
                throw new ArgumentNullException("testsData");
            }

            if (await jobService.IsJobRunning(jobId))
            {
                await UpdateTestsInternal(jobId, testsData);
                            
                // push message to subscribed clients                    
                await buildJobEvents.TestsUpdated(jobId, new BuildJobTestEventArgs()
                {
                    JobId = jobId,
                    Tests = testsData
                });
            }
        }

        /// <summary>
        /// Writes each test to its "-updated" key, not the added key, so GetTests can overlay it.
        /// The key is still registered in the tests set, which lets an update arrive before or
        /// without an add.
        /// </summary>
        private async Task UpdateTestsInternal(string jobId, IEnumerable<BuildJobTestModel> testsData)
        {
            string testsCacheKey = TestsCacheKey(jobId);
            string countersCacheKey = TestCountersCacheKey(jobId);

            ValidateTestsData(testsData);

            List<string> testKeys = new List<string>();

            foreach (var test in testsData)
            {
                string testKey = AddedTestCacheKey(jobId, test);
                await cache.AddAsync(UpdatedTestCacheKey(testKey), test, BuildCacheItemTimeout);
                testKeys.Add(testKey);
            }

            // Because the original key is registered, an update for a known test goes into the set
            // under the key its add already used.
            var totalCount = await cache.SetAddAsync(testsCacheKey, testKeys.ToArray());

            var totalTests = await cache.HashIncrementAsync(countersCacheKey, "Total", (int)totalCount);
            var passedTests = await cache.HashIncrementAsync(countersCacheKey, "Passed", testsData.Count(test => test.Outcome == "passed"));
            var failedTests = await cache.HashIncrementAsync(countersCacheKey, "Failed", testsData.Count(test => test.Outcome == "failed"));

            await cache.ExpireAsync(testsCacheKey, BuildCacheItemTimeout);
            await cache.ExpireAsync(countersCacheKey, BuildCacheItemTimeout);

            var job = await GetBuildJobCachedData(jobId);
            if (job != null)
            {
                await projectEvents.BuildJobTestCountersUpdated(job.ProjectId, new BuildJobTestCountersUpdatedArgs()
                {
                    JobId = jobId,
                    Total = totalTests,
                    Passed = passedTests,
                    Failed = failedTests
                });
            }
        }        

        /// <summary>
        /// Public and null-tolerant. It truncates oversized test fields in place, so callers and
        /// later broadcasts see the shortened values.
        /// </summary>
        public void ValidateTestsData(IEnumerable<BuildJobTestModel> testsData)
        {
            if (testsData == null)
            {
                return;
            }

            foreach (var test in testsData)
            {
                if (test.Name != null && test.Name.Length > 4096)
                {
                    test.Name = test.Name.Substring(0, 4096);
                }

                // Framework is limited by ITEMS_BATCH_SIZE, currently 100 characters. Name, error
                // text, stack trace and outputs are limited to 4096, Outcome to 30 and FileName to
                // 300.
                if (test.Framework != null && test.Framework.Length > ITEMS_BATCH_SIZE)
                {
                    test.Framework = test.Framework.Substring(0, ITEMS_BATCH_SIZE);
                }   

                if (test.Outcome != null && test.Outcome.Length > 30)
                {
                    test.Outcome = test.Outcome.Substring(0, 30);
                }

                if (test.FileName != null && test.FileName.Length > 300)
                {
                    test.FileName = test.FileName.Substring(0, 300);
                }

                if (test.ErrorMessage != null && test.ErrorMessage.Length > 4096)
                {
                    test.ErrorMessage = test.ErrorMessage.Substring(0, 4096);
                }

                if (test.ErrorStackTrace != null && test.ErrorStackTrace.Length > 4096)
                {
                    test.ErrorStackTrace = test.ErrorStackTrace.Substring(0, 4096);
                }

                if (test.StdOut != null && test.StdOut.Length > 4096)
                {
                    test.StdOut = test.StdOut.Substring(0, 4096);
                }

                if (test.StdErr != null && test.StdErr.Length > 4096)
                {
                    test.StdErr = test.StdErr.Substring(0, 4096);
                }
            }
        }

        /// <summary>
        /// Processes a batch of serialized log events for a running job. Each event type is sent to
        /// the internal store method, which skips the per-call running checks and single-event
        /// broadcasts, and then the whole batch is broadcast once.
        /// </summary>
        public async Task PushLogEventsBatch(string jobId, string[] serializedEvents)
        {
            if (await jobService.IsJobRunning(jobId))
            {
                try
                {
                    // Every event is parsed before any is processed, so one malformed string
                    // aborts the batch before anything is stored.
                    var logEvents = serializedEvents.Select(se => JObject.Parse(se)).ToArray();

                    foreach (var logEvent in logEvents)
                    {
                        // A missing eventName yields null, which matches no case and falls to
                        // default.
                        var eventName = logEvent.Value<string>("eventName");

                        switch (eventName)
                        {
                            case "messageAdded":
                                {
                                    var message = logEvent["eventData"].ToObject<BuildJobMessageAddedEventArgs>();

                                    // Plain messages go directly to the job service with the same
                                    // flag that AddMessage uses, with no per-message client push.
                                    await jobService.AddMessage(jobId, message.Message, true);
                                    break;
                                }
                            case "compilationMessageAdded":
                                {
                                    var message = logEvent["eventData"].ToObject<BuildJobCompilationMessageAddedEventArgs>();

                                    await AddCompilationMessageInternal(jobId, message.Message);
                                    break;
                                }
                            case "testsAdded":
                                {
                                    var tests = logEvent["eventData"].ToObject<AddBuildJobTestBatchRequest>();

                                    await AddTestsInternal(jobId, tests.Tests);
                                    break;
                                }
                            case "testsUpdated":
                                {
                                    var tests = logEvent["eventData"].ToObject<UpdateBuildJobTestBatchRequest>();

                                    await UpdateTestsInternal(jobId, tests.Tests);
                                    break;
                                }
                            // Unknown event names are not stored, but they stay in logEvents and
                            // are still included in the batch broadcast.
                            default:
                                {
                                    break;
                                }
                        }
                    }

                    // The batch is broadcast only after every event has been stored. A failure
                    // partway leaves the earlier events stored but sends no broadcast.
                    await buildJobEvents.LogEventsBatch(jobId, logEvents);
                }
                catch (Exception ex)
                {
                    // Errors are only traced, so callers never see a failure. Only ex.Message is
                    // logged, without the stack trace.
                    Trace.TraceError("Error saving events batch: {0}", ex.Message);
                }                
            }
        }

        /// <summary>
        /// Returns models with download URLs for artifacts that have a Size set, which
        /// UpdateArtifact sets once upload finishes, and are not deleted. A job with no artifact
        /// storage id yields an empty list.
        /// </summary>
        public async Task<IList<ArtifactModel>> GetDownloadableArtifacts(BuildJob job, int leaseTimeoutMinutes)
        {
            var models = new List<ArtifactModel>();

            if (job.ArtifactStorageId.HasValue) // job has downloadable artifacts
            {
                var artifactsStorage = this.artifactStorageConfigurationService.GetStorageService(job.ArtifactStorageId);

                foreach (var artifact in job.Artifacts.Where(a => a.Size.HasValue && !a.IsDeleted))
                {
                    var model = ToModel(artifact);

                    // The URL comes from whichever storage backend the job's ArtifactStorageId
                    // selects, valid for the requested lease in minutes.
                    model.Url = await artifactsStorage.GetArtifactDownloadUrl(job, artifact, leaseTimeoutMinutes);

                    models.Add(model);
                }
            }

            return models;
        }

        /// <summary>
        /// Artifacts keep only a Total counter and use the same three tiers as the other counters:
        /// the cache hash, zero while the job is incomplete, then the saved ArtifactsTotal or the
        /// count of loaded artifacts.
        /// </summary>
        public BuildJobArtifactsModel GetArtifactCounters(BuildJob job)
        {
            string countersCacheKey = ArtifactCountersCacheKey(job.JobId);

            var artifactCounters = new BuildJobArtifactsModel();

            if (cache.Exists(countersCacheKey))
            {
                var counters = cache.HashGetCounters(countersCacheKey, "Total");

                artifactCounters.Total = counters[0];
            }
            else if (!BuildStatus.IsCompleted(job.Job.Status))
            {
                artifactCounters.Total = 0;
            }
            else
            {
                // load counters from db
                artifactCounters.Total = job.ArtifactsTotal.HasValue ? job.ArtifactsTotal.Value : job.Artifacts.Count;
            }

            return artifactCounters;
        }

        /// <summary>
        /// Token-based access: the token must decrypt to a date that has not yet passed. Any parse
        /// or decrypt failure, or an expired date, returns a completed task with null instead of
        /// throwing.
        /// </summary>
        public Task<ArtifactContentsModel> GetArtifactContents(BuildJob job, string artifactFileName, string token, bool asStream)
        {    
            DateTime expiredAt = DateTime.MinValue;
            
            try
            {
                // The token string is turned into bytes and then Base64-encoded, because the
                // encryption service decrypts a Base64 string. This overload uses the service's
                // own key, not an account key.
                var encryptedDateBytes = token.StringToByteArray();
                expiredAt = DateTime.Parse(encryptionService.Decrypt(Convert.ToBase64String(encryptedDateBytes)));

                // Both sides are compared as UTC only if the decrypted date text parses as UTC.
                // The comparison uses DateTime.UtcNow.
                if (DateTime.UtcNow > expiredAt)
                {
                    return Task.FromResult<ArtifactContentsModel>(null);
                }
            }
            catch
            {
                return Task.FromResult<ArtifactContentsModel>(null);
            }
            
            return GetArtifactContents(job, artifactFileName, asStream);
        }

        /// <summary>
        /// Checks that the file is listed among the job's artifacts before reaching storage, and
        /// throws ResourceNotFoundException otherwise. The same message covers both a missing file
        /// and access denial.
        /// </summary>
        public Task<ArtifactContentsModel> GetArtifactContents(BuildJob job, string artifactFileName, bool asStream)
        {
            if (!ArtifactExists(job, artifactFileName))
            {
                throw new ResourceNotFoundException("Artifact not found or access denied.");
            }

            var artifactStorage = this.artifactStorageConfigurationService.GetStorageService(job.ArtifactStorageId);

            return artifactStorage.GetArtifactContents(job, artifactFileName, asStream);
        }

        public bool ArtifactExists(BuildJob job, string artifactFileName)
        {
            // Uses the normalization AddArtifact applies when storing: backslashes become slashes,
            // leading and trailing slashes are trimmed, and RemovePathTraversal is applied. The
            // lookup ignores case. Example: "\\bin\\app.zip" becomes "bin/app.zip".
            string fileName = artifactFileName.Replace('\\', '/').Trim('/').RemovePathTraversal('/');

            return job.Artifacts.Any(a => a.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Registers or refreshes an artifact record for a running job, then asks the storage
        /// backend for the value it returns. A missing or completed job yields null.
        /// </summary>
        public async Task<string> AddArtifact(string jobId, string fileName, string name, string type, long size)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }

            var job = GetJob(jobId);
            if (job == null || BuildStatus.IsCompleted(job.Job.Status))
            {
                return null;
            }

            string countersCacheKey = ArtifactCountersCacheKey(jobId);            
            // The file name is normalized before lookup so that "dist\\a.zip" and "/dist/a.zip/"
            // refer to the same artifact.
            fileName = fileName.Replace('\\', '/').Trim('/').RemovePathTraversal('/');
            
            var artifact = job.Artifacts.FirstOrDefault(a => a.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));
            
            // Only a first-time file name increments the cached Total, sets its expiry and adds
            // the size to the account's storage quota. Re-adding an existing name updates only
            // name, type and created time.
            if (artifact == null)
            {
                artifact = new Artifact();
                artifact.FileName = fileName;               
                job.Artifacts.Add(artifact);

                // assuming each FileName could only be enlisted once, increment total counter
                await cache.HashIncrementAsync(countersCacheKey, "Total", 1);

                await cache.ExpireAsync(countersCacheKey, BuildCacheItemTimeout);

                await accountQuotasService.UpdateArtifactStorageSize(job.Build.Project.AccountId, size);
            }                                

            artifact.Name = name;
            artifact.Type = type;
            artifact.Created = DateTime.UtcNow;

            // The artifact row is committed before the storage call, so the record exists even if
            // the storage step fails.
            Save();

            var artifactStorage = this.artifactStorageConfigurationService.GetStorageService(job.ArtifactStorageId);

            return await artifactStorage.AddArtifact(job, artifact);            
        }

        private string ArtifactCountersCacheKey(string jobId)
        {
            return string.Format("build_job_artifact_counters_{0}", jobId);
        }

        /// <summary>
        /// Marks an uploaded artifact with its final size, which makes it appear in
        /// GetDownloadableArtifacts. It then notifies clients and may queue NuGet publishing.
        /// Unknown jobs or file names return null.
        /// </summary>
        public async Task<Artifact> UpdateArtifact(string jobId, string fileName, long size)
        {
            var job = GetJob(jobId);
            if (job == null)
            {
                return null;
            }

            fileName = fileName.Replace('\\', '/').Trim('/').RemovePathTraversal('/');
            // This lookup compares file names with ==, which is case-sensitive, after the same
            // path normalization used by AddArtifact.
            var artifact = job.Artifacts.FirstOrDefault(a => a.FileName == fileName);
            if (artifact == null)
            {
                return null;
            }

            artifact.Size = size;
            artifact.Updated = DateTime.UtcNow;
            Save();

            await buildJobEvents.ArtifactAdded(jobId, new BuildJobArtifactAddedEventArgs
            {
                JobId = jobId,
                Artifact = ToModel(artifact)
            });

            // publish package to nuget server on artifact update. Because we're setting Size from null to some value
            // artifact becomes available for download on build page. This is correct point in time to push
            // artifact to nuget feeds

            bool isPR = !string.IsNullOrEmpty(job.Build.PullRequestId);
            bool disablePublishInPR = job.Build.DisableNuGetPublishOnPullRequests;
            // The condition reduces to "not a PR, or PR publishing not disabled". A PR build with
            // DisableNuGetPublishOnPullRequests set never queues publishing.
            if (!isPR || (isPR && !disablePublishInPR))
            {
                // A package qualifies by its declared type or by a .nupkg extension, so an
                // artifact of another type with a .nupkg file name also qualifies.
                if (string.Equals(artifact.Type, "NuGetPackage", StringComparison.OrdinalIgnoreCase)
                    || Path.GetExtension(artifact.FileName).Equals(".nupkg", StringComparison.OrdinalIgnoreCase))
                {
                    // Symbol packages such as "lib.1.0.0.symbols.nupkg" are excluded even though
                    // their extension is .nupkg.
                    if (!artifact.FileName.EndsWith(".symbols.nupkg", StringComparison.OrdinalIgnoreCase)) // skip symbols
                    {
                        // Skipped only when the build disables Octopus publishing and the type is
                        // OctopusPackage. Example: a "app.1.0.nupkg" of type OctopusPackage with
                        // that flag set is not queued.
                        if (!job.Build.DisableNuGetPublishForOctopusPackages || !string.Equals(artifact.Type, "OctopusPackage", StringComparison.OrdinalIgnoreCase))
                        {
                            // Publishing is deferred. A PublishNuGetPackage operation with the job
                            // id and the normalized file name goes to the build manager queue, and
                            // its consumer is expected to call PublishNuGetPackage.
                            var publishNugetQueueName = appSettings.GetSetting("Messaging.BuildManagerQueueName");

                            await queueService.SendMessageAsync(publishNugetQueueName, false, null,
                                new Dictionary<string, object>
                                {
                                    { "Operation", "PublishNuGetPackage" },
                                    { "JobId", job.JobId },
                                    { "ArtifactFileName", artifact.FileName }
                                }, null, null);
                        }
                    }
                }
            }

            return artifact;
        }

        /// <summary>
        /// Downloads a job's NuGet artifact into a temp file and adds it to both the account feed
        /// and the project feed. Failures are traced and recorded as an error message on the job,
        /// not rethrown.
        /// </summary>
        public async Task PublishNuGetPackage(string jobId, string artifactFilename)
        {
            Trace.TraceInformation("BuildJobService.PublishNuGetPackage: Start publishing NuGet package artifact (job={0}, artifact={1})", jobId, artifactFilename);

            // The temp file is created before the job lookup, so the finally block deletes it on
            // every path, early returns included.
            string tempPackageFilename = Path.GetTempFileName();
            var job = GetJob(jobId);

            try
            {
                if (job == null)
                {
                    return;
                }

                // The file name is matched exactly, and SingleOrDefault throws if two artifacts
                // share it. That exception lands in the catch block below.
                var artifact = job.Artifacts.SingleOrDefault(a => a.FileName == artifactFilename);
                if (artifact == null)
                {
                    return;
                }

                Trace.TraceInformation("BuildJobService.PublishNuGetPackage: Downloading artifact {0} ({1} bytes) to temp location", artifactFilename, artifact.Size);

                var artifactStorage = this.artifactStorageConfigurationService.GetStorageService(job.ArtifactStorageId);

                // The stored object path is the job's artifact storage path combined with the file
                // name. The file stream is disposed before the feeds read the temp file.
                using (var artifactStream = await artifactStorage.ReadFile(artifactStorage.Combine(job.ArtifactsStoragePath, artifactFilename)))
                using (var fileStream = System.IO.File.Create(tempPackageFilename))
                {
                    await artifactStream.CopyToAsync(fileStream);
                }

                // The package always goes to two feeds: the account-wide feed and the project's
                // feed.
                var feeds = new NuGetFeed[]
                {
                    nugetService.GetAccountFeed(artifact.BuildJob.Build.Project.Account),
                    nugetService.GetProjectFeed(artifact.BuildJob.Build.Project)
                };

                Trace.TraceInformation("BuildJobService.PublishNuGetPackage: Publishing artifact to nuget feeds (job={0}, artifact={1})", jobId, artifactFilename);
                await nugetService.AddPackage(feeds, artifact, tempPackageFilename);

                Trace.TraceInformation("BuildJobService.PublishNuGetPackage: Artifact published to nuget feeds (job={0}, artifact={1})", jobId, artifactFilename);
            }
            catch (Exception ex)
            {
                Trace.TraceError("BuildJobService.PublishNuGetPackage: Error publishing NuGet package artifact (job={0}, artifact={1}): {2}", jobId, artifactFilename, ex.ToString());

                // The error reaches the job's message log even after the job has finished, through
                // AddFinishedJobMessage, which also notifies clients.
                await AddFinishedJobMessage(job, new JobMessageModel
                {
                    Category = "error",
                    Message = string.Format("Error publishing NuGet package artifact {0}: {1}", artifactFilename, ex.Message),
                    Created = DateTime.UtcNow
                });
            }
            finally
            {
                // A delete failure is only traced, so cleanup never hides the publish outcome.
                try
                {
                    System.IO.File.Delete(tempPackageFilename);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error deleting nuget package temp file {0}: {1}", tempPackageFilename, ex.ToString());
                }
            }
        }

        // finalizes job:
        // 1. saves compilation messages to job details storage
        // 2. saves tests to job details storage
        // 3. saves counters and removes cached items
        public async Task FinishJob(BuildJob job)
        {
            // The order matters. Lists and counters are read from the cache and saved first, and
            // the cache keys are removed only after Save. After removal, the counter methods read
            // the saved totals, as long as the job status counts as completed.
            Trace.TraceInformation("BuildJobService.FinishJob: Finishing job '{0}'", job.JobId);
            
            // While the cache keys exist, this returns the cached counters and list. Without them
            // it would read back from job details storage.
            var compilationMessages = GetCompilationMessages(job);
            
            var jobDetailsStorage = this.jobDetailsStorageServiceFactory.GetService(job.Job);          
            // Unlike the test save below, a failure writing compilation messages is not caught, so
            // FinishJob stops here and the cache is left in place.
            jobDetailsStorage.AddCompilationMessages(job.JobId, compilationMessages.List);
    
            // Storing the counters on the job lets the counter methods answer from the database
            // once the cache keys are gone.
            job.CompilationMessagesTotal = compilationMessages.Total;
            job.CompilationMessagesError = compilationMessages.Errors;
            job.CompilationMessagesWarning = compilationMessages.Warnings;

            var tests = await GetTests(job);

            try
            {
                // A failure saving tests is traced and does not stop finishing. The counters below
                // are still stored even if the list was not.
                jobDetailsStorage.AddTests(job.JobId, tests.List);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error saving test results to a storage (job={0}): {1}", job.JobId, ex.ToString());
            }
 
            job.TestsTotal = tests.Total;
            job.TestsPassed = tests.Passed;
            job.TestsFailed = tests.Failed;

            var artifacts = GetArtifactCounters(job);
            job.ArtifactsTotal = artifacts.Total;

            // Saving all three sets of counters in one commit happens before any cache key is
            // deleted.
            Save();

            // remove various cache items
            await cache.RemoveAsync(CompilationMessagesCacheKey(job.JobId));
            await cache.RemoveAsync(CompilationMessageCountersCacheKey(job.JobId));

            // Reads the key set before it is removed, because the individual added and updated
            // test entries can only be found through it.
            var testKeys = await cache.SetGetValuesAsync(TestsCacheKey(job.JobId));
            
            // Entries are deleted in chunks of ITEMS_BATCH_SIZE keys, with the added and updated
            // variants handled separately.
            foreach (var batch in testKeys.Batch(ITEMS_BATCH_SIZE))
            {
                var keys = batch.ToList();

                // Each delete has its own try block, so a failed chunk is traced with its keys and
                // the rest of the cleanup continues.
                try
                {
                    await cache.RemoveAsync(keys);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error removing 'added' tests from Redis cache: {0}, Tests: {1}", ex.Message, string.Join(" | ", keys.ToArray()));
                }

                try
                {
                    await cache.RemoveAsync(keys.Select(testKey => UpdatedTestCacheKey(testKey)));
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error removing 'updated' tests from Redis cache: {0}, Tests: {1}", ex.Message, string.Join(" | ", keys.ToArray()));
                }
            }

            // The set and counter keys are removed last, after the entries they point to.
            await cache.RemoveAsync(TestsCacheKey(job.JobId));
            await cache.RemoveAsync(TestCountersCacheKey(job.JobId));

            await cache.RemoveAsync(ArtifactCountersCacheKey(job.JobId));

            Trace.TraceInformation("BuildJobService.FinishJob: Job '{0}' finished", job.JobId);
        }

        /// <summary>
        /// Maps a job id to its build and project ids, caching the pair for one hour so frequent
        /// test batches avoid a database read. It returns null when the job does not exist, and
        /// nothing is cached in that case.
        /// </summary>
        private async Task<BuildJobCachedData> GetBuildJobCachedData(string jobId)
        {
            string cacheKey = string.Format("job-cached-data-{0}", jobId);

            var cachedJob = await cache.GetObjectAsync<BuildJobCachedData>(cacheKey);

            // A cache miss falls back to the database. The result is written back only when the
            // job exists.
            if (cachedJob == null)
            {
                var job = GetJob(jobId);
                if (job != null)
                {
                    cachedJob = new BuildJobCachedData()
                    {
                        BuildId = job.BuildId,
                        ProjectId = job.Build.ProjectId
                    };

                    await cache.AddAsync(cacheKey, cachedJob, TimeSpan.FromHours(1));
                }
            }

            return cachedJob;
        }

        /// <summary>
        /// Commits every change tracked by the shared unit of work, not only the entity the caller
        /// just modified.
        /// </summary>
        private void Save()
        {
            unitOfWork.Commit();
        }
    }      
}
