/*
 * Runs a queue-driven worker that starts one message pump on a configured queue and routes each
 * message to a build, cloud-worker, deployment or cleanup action chosen by its "Operation"
 * property. Start must be called first: it makes sure the queue exists, creating it if needed, and
 * retries the whole setup before giving up. The pump's handler passes each message to
 * ProcessBuildManagerMessage, which keeps per-machine counters of in-flight operations in the
 * cache and then calls one handler per operation. Each handler reads its message properties,
 * completes the message, and then resolves the services it needs from a fresh Autofac lifetime
 * scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;

using Autofac;
using Landedex.Entities;
using Landedex.Models;


namespace Landedex.Services
{
    /// <summary>
    /// Holds no per-message state; the only shared state is the injected services and the cache
    /// counters, so concurrent pump calls can run the handlers side by side.
    /// </summary>
    public class BuildManager : IBuildManager
    {
        /// <summary>
        /// Fallback for the pump's maximum concurrent calls, used when the setting is missing, not
        /// an integer, zero or negative.
        /// </summary>
        const int DEFAULT_PUMP_CONCURRENT_CALLS = 100;

        IApplicationSettings appSettings;
        IQueueingService queueService;

        /// <summary>
        /// Root scope from which every handler begins a child lifetime scope, so services resolved
        /// for one message are disposed when that message's scope ends and are not shared with
        /// other messages.
        /// </summary>
        ILifetimeScope parentScope;
        /// <summary>
        /// Holds the hash counters of in-flight operations that ProcessBuildManagerMessage raises
        /// on entry and lowers on exit.
        /// </summary>
        ICacheService cache;

        /// <summary>
        /// Only stores the dependencies; no queue or cache call happens until Start runs.
        /// </summary>
        public BuildManager(ILifetimeScope parentScope,
            IQueueingService queueService,
            IApplicationSettings appSettings, ICacheService cache)
        {
            this.parentScope = parentScope;
            this.appSettings = appSettings;
            this.queueService = queueService;
            this.cache = cache;
        }

        /// <summary>
        /// Retries up to totalAttempts times, waiting one minute after each failed attempt, and
        /// returns as soon as the queue check and pump registration both succeed. Any exception
        /// from the existence check, from creation (other than QueueAlreadyExistsException), or
        /// from starting the pump counts as a failed attempt. After the tenth failure the method
        /// still waits one more minute before it throws, so a start that never succeeds takes about
        /// ten minutes to fail.
        /// </summary>
        public async Task Start()
        {
            var queueName = appSettings.GetSetting("Messaging.BuildManagerQueueName");
            var totalAttempts = 10;

            for (int attempt = 1; attempt <= totalAttempts; attempt++)
            {
                try
                {
                    Trace.TraceInformation("[Build Manager] Starting (attempt {0} of {1})", attempt, totalAttempts);
                    Trace.TraceInformation("[Build Manager] Checking queue");

                    // Creates the queue only when it is missing; an existing queue is used as it
                    // is.
                    if (!await queueService.QueueExistsAsync(queueName))
                    {
                        Trace.TraceInformation("[Build Manager] Creating queue");

                        try
                        {
                            // Another instance may create the queue between the existence check
                            // and this call. That case is tolerated through the catch below, so a
                            // race between instances does not count as a failed attempt.
                            await queueService.CreateQueueAsync(queueName);
                        }
                        catch (QueueAlreadyExistsException)
                        {
                            Trace.TraceWarning("[Build Manager] Queue has already been created by another instance");
                        }
                    }
                    else
                    {
                        Trace.TraceInformation("[Build Manager] Queue already exists");
                    }

                    // Runs only after the queue is known to exist, so the pump is never attached
                    // to a missing queue during a normal start.
                    StartBuildManagerMessagePump(queueName);

                    Trace.TraceInformation("[Build Manager] Started");
                    // Leaving here skips the delay below, so the one-minute wait applies only to
                    // attempts that threw.
                    return;
                }
                catch (Exception e)
                {
                    Trace.TraceWarning("[Build Manager] Error starting (attempt {0} or {1} - retrying in 1 minute): {2}", attempt, totalAttempts, e.Message);
                }

                // Sits outside the try block, so it runs once for every failed attempt, the last
                // one included.
                await Task.Delay(TimeSpan.FromMinutes(1));
            }

            throw new Exception(string.Format("Build Manager failed to start in {0} attempts. See \"LandeDex\" event log for more details.", totalAttempts));
        }

        /// <summary>
        /// Registers the message handler and an error handler with the pump and returns without
        /// waiting for any message. The concurrency limit comes from settings: "25" gives 25 calls,
        /// while "abc" fails to parse and leaves 0, and "-5" parses, and both end up at
        /// DEFAULT_PUMP_CONCURRENT_CALLS, which is 100.
        /// </summary>
        private void StartBuildManagerMessagePump(string queueName)
        {
            int concurrentCalls = 0;
            // TryParse sets the out value to 0 when parsing fails, so the check below handles both
            // unparsable and non-positive settings.
            int.TryParse(appSettings.GetSetting("Messaging.QueuePumpConcurrentCalls"), out concurrentCalls);

            if (concurrentCalls <= 0)
            {
                concurrentCalls = DEFAULT_PUMP_CONCURRENT_CALLS;
            }

            Trace.TraceInformation("[Build Manager] Starting message pump with {0} concurrent calls", concurrentCalls);

            // Each received message is logged, processed and timed inside this handler. Processing
            // exceptions are caught and traced here, so they do not leave the handler.
            // maxConcurrentCalls caps how many handler calls the pump runs at once.
            queueService.GetQueuePump(queueName).OnMessageAsync(async msg =>
            {
                var stopwatch = Stopwatch.StartNew();
                // Stays empty when msg is null, so the log lines that follow still format without
                // error.
                var props = "";
                if (msg != null)
                {
                    // Flattens the properties into "Key=Value" pairs joined by commas, writing an
                    // empty value for null. For example, Operation "DequeueBuildJob" and AccountId
                    // 7 give "Operation=DequeueBuildJob, AccountId=7".
                    props = String.Join(", ", msg.Properties.Select(p => p.Key + "=" + (p.Value != null ? p.Value.ToString() : "")).ToArray());
                    Trace.TraceInformation("Received Build Manager queue message ({0}), messageId={1}, sequenceNumber={2}", props, msg.MessageId, msg.SequenceNumber);
                }
                try
                {
                    await ProcessBuildManagerMessage(msg);
                    stopwatch.Stop();
                    Trace.TraceInformation("Finished processing Build Manager queue message ({0}) in {1} ms", props, stopwatch.ElapsedMilliseconds);
                }
                catch (Exception ex)
                {
                    // The elapsed time is logged on the failure path as well, so slow failing
                    // messages can be told apart from fast ones.
                    stopwatch.Stop();
                    Trace.TraceError("Error processing Build Manager queue message ({0}) in {1} ms: {2}", props, stopwatch.ElapsedMilliseconds, ex.ToString());                    
                }
            },
            ex =>
            {
                // Called by the pump for errors raised while receiving messages, as opposed to
                // errors raised by the message handler above.
                Trace.TraceError("Error receiving Build Manager queue message: {0}", ex.ToString());
            },
            maxConcurrentCalls: concurrentCalls);

            Trace.TraceInformation("[Build Manager] Message pump started");
        }

        /// <summary>
        /// Messages without an Operation, and messages whose operation has no case in the switch,
        /// are completed without any other action. For known operations the counters are raised
        /// before dispatch and lowered in the finally block, so they go back down even when a
        /// handler throws.
        /// </summary>
        async Task ProcessBuildManagerMessage(IQueueMessage message)
        {
            // Property checks use the exact key text, so an operation name that differs in
            // spelling or case falls to the default branch.
            if (message.Properties.ContainsKey("Operation"))
            {
                string operation = (string)message.Properties["Operation"];
                // The key is per machine, and each hash field is an operation name plus "total".
                // For example, two DequeueBuildJob messages in flight on one machine give
                // DequeueBuildJob=2 and total=2, and both return to 0 once the messages finish.
                var statCacheKey = string.Format("build-manager-queue-stats-{0}", Environment.GetEnvironmentVariable("ComputerName"));

                try
                {
                    // Cache errors are only traced, so a failure to update the statistics never
                    // stops the message from being processed.
                    try
                    {
                        await cache.HashIncrementAsync(statCacheKey, operation, 1);
                        await cache.HashIncrementAsync(statCacheKey, "total", 1);
                    }
                    catch(Exception ex)
                    {
                        Trace.TraceWarning("Error incrementing build manager queue stats: {0}", ex);
                    }

                    // Each case name matches its handler's name. Every handler, and the default
                    // branch, completes the message itself, so this method never completes a
                    // message for a known operation.
                    switch (operation)
                    {
                        case "StartScheduledBuild":
                            await StartScheduledBuild(message);
                            break;

                        case "CreateBuildAsync":
                            await CreateBuildAsync(message);
                            break;

                        case "CreateGitLabBuildAsync":
                            await CreateGitLabBuildAsync(message);
                            break;

                        case "DequeueBuildJob":
                            await DequeueBuildJob(message);
                            break;

                        case "CancelTimeoutBuildJob":
                            await CancelTimeoutBuildJob(message);
                            break;

                        case "CancellingPullRequestBuilds":
                            await CancellingPullRequestBuilds(message);
                            break;

                        case "CancellingRollingBuilds":
                            await CancellingRollingBuilds(message);
                            break;

                        case "FinishBuildJobs":
                            await FinishBuildJobs(message);
                            break;

                        case "ProvisionCloudWorker":
                            await ProvisionCloudWorker(message);
                            break;

                        case "DecommissionCloudWorker":
                            await DecommissionCloudWorker(message);
                            break;

                        case "SwitchFailingCloudWorker":
                            await SwitchFailingCloudWorker(message);
                            break;

                        case "SendBuildNotifications":
                            await SendBuildNotifications(message);
                            break;

                        case "PublishNuGetPackage":
                            await PublishNuGetPackage(message);
                            break;
                        
                        case "CleanupLocalProcessBuildResources":
                            await CleanupLocalProcessBuildResources(message);
                            break;

                        case "CleanupLocalDockerBuildResources":
                            await CleanupLocalDockerBuildResources(message);
                            break;

                        case "DeleteAzureVM":
                            await DeleteAzureVM(message);
                            break;

                        case "DeleteAmazonVM":
                            await DeleteAmazonVM(message);
                            break;

                        case "DeleteGceVM":
                            await DeleteGceVM(message);
                            break;

                        case "StartDeploymentJob":
                            await StartDeploymentJob(message);
                            break;

                        case "CancelDeploymentInternal":
                            await CancelDeploymentInternal(message);
                            break;

                        case "CancelDeploymentJob":
                            await CancelDeploymentJob(message);
                            break;

                        case "CancellingDeployment":
                            await CancellingDeployment(message);
                            break;

                        case "SendDeploymentNotifications":
                            await SendDeploymentNotifications(message);
                            break;

                        case "DeleteProjectBuildCache":
                            await DeleteProjectBuildCache(message);
                            break;

                        case "DeleteProject":
                            await DeleteProject(message);
                            break;

                        case "DeleteEnvironment":
                            await DeleteEnvironment(message);
                            break;

                        default:
                            // Implicitly completed

                            await message.CompleteAsync();
                            break;
                    }
                }
                finally
                {
                    // This decrement mirrors the increment above, using the same key and fields.
                    try
                    {
                        await cache.HashIncrementAsync(statCacheKey, operation, -1);
                        await cache.HashIncrementAsync(statCacheKey, "total", -1);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning("Error decrementing build manager queue stats: {0}", ex);
                    }
                }
            }
            else
            {
                // Implicitly completed

                await message.CompleteAsync();
            }
            
        }

        /// <summary>
        /// The project id must be stored as a boxed int, because an explicit (int) cast from object
        /// unboxes and throws InvalidCastException for any other stored type. If the cast throws,
        /// the exception happens before CompleteAsync, so the message is left uncompleted and the
        /// pump handler logs the error.
        /// </summary>
        async Task StartScheduledBuild(IQueueMessage message)
        {
            var projectId = (int)message.Properties["ProjectId"];
            // Optional: a missing key gives null, which is passed on as it is.
            var scheduleCorrelationId = message.Properties.ContainsKey("ScheduleCorrelationId") ? (string)message.Properties["ScheduleCorrelationId"] : null;

            // If the build creation fails here in this thread then the message will be lost.
            // The scheduleCorrelationId can be used to retry it manually later

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var projectService = scope.Resolve<IProjectService>();

                await projectService.StartScheduledBuild(projectId, scheduleCorrelationId);
            }
        }

        /// <summary>
        /// Reads the project id, the VcsCommit body and two optional properties, completes the
        /// message, and then starts build creation only if the project is found. An unknown project
        /// id ends the call quietly, after the message has already been completed.
        /// </summary>
        async Task CreateBuildAsync(IQueueMessage message)
        {
            var projectId = (int)message.Properties["ProjectId"];
            // The body is read before completion, so a body that cannot be deserialized into
            // VcsCommit leaves the message uncompleted.
            var vcsCommit = message.GetBody<VcsCommit>();
            // Defaults to 1 when the message has no Attempt property; otherwise the sender's value
            // is passed through unchanged.
            var attempt = 1;
            
            if (message.Properties.ContainsKey("Attempt"))
            {
                attempt = (int)message.Properties["Attempt"];
            }

            string commitCacheKey = null;

            if (message.Properties.ContainsKey("CommitCacheKey"))
            {
                commitCacheKey = (string)message.Properties["CommitCacheKey"];
            }

            // If the build creation fails here in this thread then the message will be lost.
            // The commitCacheKey can be used to retry it manually later

            await message.CompleteAsync();

            // The project lookup and the build service come from the same scope, so both share
            // that scope's instances for this one message.
            using (var scope = parentScope.BeginLifetimeScope())
            {
                var projectService = scope.Resolve<IProjectService>();
                var project = projectService.GetProject(projectId);

                if (project != null)
                {
                    var buildService = scope.Resolve<IBuildService>();

                    await buildService.CreatingBuildAsync(project, commitCacheKey, vcsCommit, attempt);
                }
            }
        }

        /// <summary>
        /// Unlike CreateBuildAsync, all four properties are read by direct index, so each key must
        /// be present, although a present key may hold null for the string values.
        /// </summary>
        async Task CreateGitLabBuildAsync(IQueueMessage message)
        {
            var projectId = (int)message.Properties["ProjectId"];
            var commitId = (string)message.Properties["CommitId"];
            var branchName = (string)message.Properties["BranchName"];
            var tagName = (string)message.Properties["TagName"];

            // If the build creation fails here in this thread then the message will be lost.

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var projectService = scope.Resolve<IProjectService>();
                var project = projectService.GetProject(projectId);

                // A missing project means no build is created, and the message has still been
                // completed.
                if (project != null)
                {
                    var buildService = scope.Resolve<IBuildService>();

                    await buildService.CreatingGitLabBuildAsync(project, commitId, branchName, tagName);
                }
            }
        }

        /// <summary>
        /// Carries only an account id. Which job to start is left to IBuildService.DequeueBuildJob.
        /// </summary>
        async Task DequeueBuildJob(IQueueMessage message)
        {
            var accountId = (int)message.Properties["AccountId"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildService = scope.Resolve<IBuildService>();
                await buildService.DequeueBuildJob(accountId);
            }
        }

        /// <summary>
        /// The "Message" property is passed to the build service as the cancellation reason.
        /// </summary>
        async Task CancelTimeoutBuildJob(IQueueMessage message)
        {
            var accountId = (int)message.Properties["AccountId"];
            var jobId = (string)message.Properties["JobId"];
            var reason = (string)message.Properties["Message"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildService = scope.Resolve<IBuildService>();
                await buildService.CancelTimeoutBuildJob(accountId, jobId, reason);
            }
        }

        /// <summary>
        /// The pull request id is read as a string, so the sender must store it as a string and not
        /// as a number.
        /// </summary>
        async Task CancellingPullRequestBuilds(IQueueMessage message)
        {
            var projectId = (int)message.Properties["ProjectId"];
            var pullRequestId = (string)message.Properties["PullRequestId"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildService = scope.Resolve<IBuildService>();
                await buildService.CancellingPullRequestBuilds(projectId, pullRequestId);
            }
        }

        /// <summary>
        /// Needs only the build id, and passes it to the build service unchanged.
        /// </summary>
        async Task CancellingRollingBuilds(IQueueMessage message)
        {
            var buildId = (int)message.Properties["BuildId"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildService = scope.Resolve<IBuildService>();
                await buildService.CancellingRollingBuilds(buildId);
            }
        }

        /// <summary>
        /// Unlike most handlers here, this one completes the message before reading BuildId, so a
        /// missing or non-int BuildId throws after the message is already completed.
        /// </summary>
        async Task SendBuildNotifications(IQueueMessage message)
        {
            await message.CompleteAsync();

            var buildId = (int)message.Properties["BuildId"];

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildService = scope.Resolve<IBuildService>();
                await buildService.SendBuildNotifications(buildId);
            }
        }

        /// <summary>
        /// Follows the same order as SendBuildNotifications: the message is completed first and
        /// DeploymentId is read afterwards.
        /// </summary>
        async Task SendDeploymentNotifications(IQueueMessage message)
        {
            await message.CompleteAsync();

            var deploymentId = (int)message.Properties["DeploymentId"];

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var deploymentService = scope.Resolve<IDeploymentService>();
                await deploymentService.SendDeploymentNotifications(deploymentId);
            }
        }

        /// <summary>
        /// Both properties must be strings and are passed unchanged to IBuildJobService.
        /// </summary>
        async Task PublishNuGetPackage(IQueueMessage message)
        {
            var jobId = (string)message.Properties["JobId"];
            var artifactFileName = (string)message.Properties["ArtifactFileName"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildJobService = scope.Resolve<IBuildJobService>();
                await buildJobService.PublishNuGetPackage(jobId, artifactFileName);
            }
        }

        /// <summary>
        /// Looks up the build cloud configuration by id, asks the configuration service for the
        /// matching cloud service, and casts it to the local-process interface before asking it to
        /// clean up the job's resources.
        /// </summary>
        async Task CleanupLocalProcessBuildResources(IQueueMessage message)
        {
            // An absent BuildCloudId becomes 0 and is passed to GetCloudConfiguration as it is.
            var buildCloudId = message.Properties.ContainsKey("BuildCloudId") ? (int)message.Properties["BuildCloudId"] : 0;
            var jobId = (string)message.Properties["JobId"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildCloudConfigurationService = scope.Resolve<IBuildCloudConfigurationService>();
                var buildCloudConfigurationModel = buildCloudConfigurationService.GetCloudConfiguration(buildCloudId);
                var buildCloudService = buildCloudConfigurationService.GetCloudService(buildCloudConfigurationModel) as ILocalProcessBuildCloudService;

                await buildCloudService.CleanupBuildResources(jobId);
            }
        }

        /// <summary>
        /// Follows the same steps as CleanupLocalProcessBuildResources but casts to the local
        /// Docker service interface.
        /// </summary>
        async Task CleanupLocalDockerBuildResources(IQueueMessage message)
        {
            var buildCloudId = message.Properties.ContainsKey("BuildCloudId") ? (int)message.Properties["BuildCloudId"] : 0;
            var jobId = (string)message.Properties["JobId"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildCloudConfigurationService = scope.Resolve<IBuildCloudConfigurationService>();
                var buildCloudConfigurationModel = buildCloudConfigurationService.GetCloudConfiguration(buildCloudId);
                var buildCloudService = buildCloudConfigurationService.GetCloudService(buildCloudConfigurationModel) as ILocalDockerBuildCloudService;

                await buildCloudService.CleanupBuildResources(jobId);
            }
        }

        /// <summary>
        /// Unlike the Amazon and GCE handlers, this one also requires a JobId and passes it to
        /// DeleteVirtualMachine.
        /// </summary>
        async Task DeleteAzureVM(IQueueMessage message)
        {
            var buildCloudId = message.Properties.ContainsKey("BuildCloudId") ? (int)message.Properties["BuildCloudId"] : 0;
            var vmName = (string)message.Properties["VmName"];
            var jobId = (string)message.Properties["JobId"];
            // Defaults to 1 when absent, so a first-time delete request does not need to carry an
            // Attempt value.
            var attempt = message.Properties.ContainsKey("Attempt") ? (int)message.Properties["Attempt"] : 1;

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildCloudConfigurationService = scope.Resolve<IBuildCloudConfigurationService>();
                var buildCloudConfigurationModel = buildCloudConfigurationService.GetCloudConfiguration(buildCloudId);
                // The as cast yields null when the configured cloud service does not implement
                // IAzureBuildCloudService.
                var buildCloudService = buildCloudConfigurationService.GetCloudService(buildCloudConfigurationModel) as IAzureBuildCloudService;

                await buildCloudService.DeleteVirtualMachine(vmName, jobId, attempt);
            }
        }

        /// <summary>
        /// Takes a VM name and an optional attempt, with no job id, and deletes through the EC2
        /// cloud service for the given build cloud.
        /// </summary>
        async Task DeleteAmazonVM(IQueueMessage message)
        {
            var buildCloudId = message.Properties.ContainsKey("BuildCloudId") ? (int)message.Properties["BuildCloudId"] : 0;
            var vmName = (string)message.Properties["VmName"];
            var attempt = message.Properties.ContainsKey("Attempt") ? (int)message.Properties["Attempt"] : 1;

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildCloudConfigurationService = scope.Resolve<IBuildCloudConfigurationService>();
                var buildCloudConfigurationModel = buildCloudConfigurationService.GetCloudConfiguration(buildCloudId);
                var buildCloudService = buildCloudConfigurationService.GetCloudService(buildCloudConfigurationModel) as IAmazonEC2BuildCloudService;

                await buildCloudService.DeleteVirtualMachine(vmName, attempt);
            }
        }

        /// <summary>
        /// Has the same property rules and defaults as DeleteAmazonVM, using the GCE cloud service
        /// interface.
        /// </summary>
        async Task DeleteGceVM(IQueueMessage message)
        {
            var buildCloudId = message.Properties.ContainsKey("BuildCloudId") ? (int)message.Properties["BuildCloudId"] : 0;
            var vmName = (string)message.Properties["VmName"];
            var attempt = message.Properties.ContainsKey("Attempt") ? (int)message.Properties["Attempt"] : 1;

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildCloudConfigurationService = scope.Resolve<IBuildCloudConfigurationService>();
                var buildCloudConfigurationModel = buildCloudConfigurationService.GetCloudConfiguration(buildCloudId);
                var buildCloudService = buildCloudConfigurationService.GetCloudService(buildCloudConfigurationModel) as IGceBuildCloudService;

                await buildCloudService.DeleteVirtualMachine(vmName, attempt);
            }
        }

        /// <summary>
        /// Handles a single job id. The dispatch switch routes only "FinishBuildJobs", which is
        /// handled by the list version below.
        /// </summary>
        async Task FinishBuildJob(IQueueMessage message)
        {
            var jobId = (string)message.Properties["JobId"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildService = scope.Resolve<IBuildService>();
                await buildService.FinishBuildJob(jobId);
            }
        }

        /// <summary>
        /// Finishes several jobs from one message. The message is completed once, before any job is
        /// handled.
        /// </summary>
        async Task FinishBuildJobs(IQueueMessage message)
        {
            var jobIds = (string)message.Properties["JobIds"]; // comma separated to overcome SB message props limit

            await message.CompleteAsync();

            // Jobs are finished one after another in list order. An exception stops the loop, so
            // later ids in the list are not finished and, with the message already completed, are
            // not retried by this handler.
            foreach (var jobId in jobIds.SplitList())
            {
                // Each job gets its own scope, so services resolved for one job are disposed
                // before the next job starts.
                using (var scope = parentScope.BeginLifetimeScope())
                {
                    var buildService = scope.Resolve<IBuildService>();
                    await buildService.FinishBuildJob(jobId);
                }
            }
        }

        /// <summary>
        /// Carries only a worker id. The work itself is done by IBuildService.ProvisionCloudWorker.
        /// </summary>
        async Task ProvisionCloudWorker(IQueueMessage message)
        {
            var workerId = (string)message.Properties["WorkerId"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildService = scope.Resolve<IBuildService>();
                await buildService.ProvisionCloudWorker(workerId);
            }
        }

        /// <summary>
        /// Unlike the cleanup and VM-delete handlers, BuildCloudId is required here and has no
        /// default of 0.
        /// </summary>
        async Task DecommissionCloudWorker(IQueueMessage message)
        {
            var workerId = (string)message.Properties["WorkerId"];
            var jobId = (string)message.Properties["JobId"];
            // This is an unboxing cast, so BuildCloudId must be stored as a boxed int.
            var buildCloudId = (int)message.Properties["BuildCloudId"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildService = scope.Resolve<IBuildService>();
                await buildService.DecommissionCloudWorker(jobId, workerId, buildCloudId);
            }
        }

        /// <summary>
        /// Note the argument order: the account id comes first, then the worker id.
        /// </summary>
        async Task SwitchFailingCloudWorker(IQueueMessage message)
        {
            var workerId = (string)message.Properties["WorkerId"];
            var accountId = (int)message.Properties["AccountId"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var buildService = scope.Resolve<IBuildService>();
                await buildService.SwitchFailingCloudWorker(accountId, workerId);
            }
        }

        /// <summary>
        /// Calls the project service's internal delete for the project's build cache. The project
        /// is not looked up here first.
        /// </summary>
        async Task DeleteProjectBuildCache(IQueueMessage message)
        {
            var projectId = (int)message.Properties["ProjectId"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var service = scope.Resolve<IProjectService>();
                await service.DeleteProjectBuildCacheInternal(projectId);
            }
        }

        /// <summary>
        /// Calls DeleteProjectInternal with the raw id. No project lookup or other check happens in
        /// this class first.
        /// </summary>
        async Task DeleteProject(IQueueMessage message)
        {
            var projectId = (int)message.Properties["ProjectId"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var service = scope.Resolve<IProjectService>();
                await service.DeleteProjectInternal(projectId);
            }
        }

        /// <summary>
        /// Runs a deployment job in three steps: prepare, deploy and complete, each with services
        /// from its own lifetime scope. A deploy failure is captured rather than thrown, so the
        /// completion step still runs and records "failed" together with the exception. If the
        /// preparation step itself throws, neither the deploy step nor the completion step runs.
        /// </summary>
        async Task StartDeploymentJob(IQueueMessage message)
        {
            var jobId = (string)message.Properties["JobId"];

             await message.CompleteAsync();

            // Prepare the job (must be first step going from "queued" -> "running" status)

            using (var scope = parentScope.BeginLifetimeScope())
            {
                // This step sits outside the try block, so its exceptions go to the pump handler
                // instead of being recorded as a deployment failure.
                var deploymentService = scope.Resolve<IDeploymentService>();
                await deploymentService.RunDeploymentJob(jobId);
            }

            // Process the job

            Exception deploymentError = null;

            // Only Deploy is guarded. The exception object is kept and passed to
            // CompleteDeploymentJob, not rethrown.
            try
            {
                using (var scope = parentScope.BeginLifetimeScope())
                {
                    var deploymentWorkerService = scope.Resolve<IDeploymentWorkerService>();
                    await deploymentWorkerService.Deploy(jobId);
                }
            }
            catch (Exception e)
            {
                deploymentError = e;
            }

            // Complete the job (must be the last step from "running" -> "success/failed" status, regardless of the current status)

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var deploymentService = scope.Resolve<IDeploymentService>();
                // The status string depends only on whether Deploy threw: null gives "success",
                // and any caught exception gives "failed".
                await deploymentService.CompleteDeploymentJob(jobId, deploymentError == null ? "success" : "failed", deploymentError);
            }
        }

        /// <summary>
        /// Logs the cancellation request before completing the message, then passes the job id and
        /// reason to the deployment service.
        /// </summary>
        async Task CancelDeploymentJob(IQueueMessage message)
        {
            var jobId = (string)message.Properties["JobId"];
            var reason = (string)message.Properties["Message"];

            Trace.TraceInformation("Build manager received deployment job cancellation message (jobId={0}, reason={1})", jobId, reason);

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var deploymentService = scope.Resolve<IDeploymentService>();
                await deploymentService.CancelDeploymentJob(jobId, reason);
            }
        }

        /// <summary>
        /// Works on a deployment id, while CancelDeploymentJob works on a single job id.
        /// </summary>
        async Task CancelDeploymentInternal(IQueueMessage message)
        {
            var deploymentId = (int)message.Properties["DeploymentId"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var deploymentService = scope.Resolve<IDeploymentService>();
                await deploymentService.CancelDeploymentInternal(deploymentId);
            }
        }

        /// <summary>
        /// Passes the deployment id to IDeploymentService.CancellingDeployment after completing the
        /// message.
        /// </summary>
        async Task CancellingDeployment(IQueueMessage message)
        {
            var deploymentId = (int)message.Properties["DeploymentId"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var deploymentService = scope.Resolve<IDeploymentService>();
                await deploymentService.CancellingDeployment(deploymentId);
            }
        }

        /// <summary>
        /// Resolves the environment service rather than the deployment service, and calls its
        /// internal delete with the raw environment id.
        /// </summary>
        async Task DeleteEnvironment(IQueueMessage message)
        {
            var environmentId = (int)message.Properties["EnvironmentId"];

            await message.CompleteAsync();

            using (var scope = parentScope.BeginLifetimeScope())
            {
                var environmentService = scope.Resolve<IDeploymentEnvironmentService>();
                await environmentService.DeleteEnvironmentInternal(environmentId);
            }
        }
    }
}
