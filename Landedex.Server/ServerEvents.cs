/*
 * One instance is registered for all eight event interfaces and implements each of them
 * explicitly, so its methods are reachable only through an interface reference. Every method
 * forwards to Write with an "Interface.Method" label, an id and one chosen argument, and passes
 * nothing on anywhere else. Methods that two interfaces declare alike get separate bodies and
 * labels, so the trace shows which interface was called. These are BuildAdded,
 * BuildDetailsChanged, DeploymentStatusChanged and StartAgentDeployment. Each call is finished
 * before it returns, since Write hands back an already completed task.
 */
using System.Diagnostics;
using Landedex.Deploy;
using Landedex.Models;
using Landedex.RemoteConsole;
using Landedex.Services;

namespace Landedex.Server
{
    /// <summary>
    /// The events the services raise for the web host's hubs, which are not part of this start:
    /// each one is written to the trace with the id it is raised for and its arguments (a job
    /// context, a deployment context or a cloud by its name only, as those carry secrets).
    /// </summary>
    public class ServerEvents : IBuildJobEvents, IHostAgentEvents, IAgentEvents, IAccountEvents, IProjectEvents,
        IDeploymentJobEvents, IDeploymentEnvironmentEvents, IDeploymentAgentEvents
    {
        /// <summary>
        /// Traces one line, such as "[Events] HostAgent.WorkerJobStarted 3: " followed by the
        /// serialized worker id. It is not async, so an exception from serialization or tracing
        /// reaches the caller directly instead of being stored in the returned task.
        /// </summary>
        static Task Write(string name, object id, object args)
        {
            Trace.TraceInformation("[Events] {0} {1}: {2}", name, id, JsonUtility.Serialize(args, false));
            return Task.CompletedTask;
        }

        Task IBuildJobEvents.StartBuild(string workerName, BuildJobContextModel buildContext)
        {
            // The worker name is the id here, not the job; the job id is the argument.
            return Write("BuildJob.StartBuild", workerName, buildContext.JobId);
        }

        Task IBuildJobEvents.PingWorker(string workerName)
        {
            // There is no payload, so null is passed as the argument.
            return Write("BuildJob.PingWorker", workerName, null);
        }

        Task IBuildJobEvents.MessageAdded(string jobId, BuildJobMessageAddedEventArgs args)
        {
            // Job-level events from here on use the job id string as their id.
            return Write("BuildJob.MessageAdded", jobId, args);
        }

        Task IBuildJobEvents.CompilationMessageAdded(string jobId, BuildJobCompilationMessageAddedEventArgs args)
        {
            return Write("BuildJob.CompilationMessageAdded", jobId, args);
        }

        Task IBuildJobEvents.TestsAdded(string jobId, BuildJobTestEventArgs args)
        {
            return Write("BuildJob.TestsAdded", jobId, args);
        }

        Task IBuildJobEvents.TestsUpdated(string jobId, BuildJobTestEventArgs args)
        {
            return Write("BuildJob.TestsUpdated", jobId, args);
        }

        Task IBuildJobEvents.ArtifactAdded(string jobId, BuildJobArtifactAddedEventArgs args)
        {
            return Write("BuildJob.ArtifactAdded", jobId, args);
        }

        Task IBuildJobEvents.LogEventsBatch(string jobId, object[] logEvents)
        {
            // The whole batch is serialized into one trace line, however many events it holds.
            return Write("BuildJob.LogEventsBatch", jobId, logEvents);
        }

        Task IBuildJobEvents.BuildJobConsoleWrite(string jobId, JobWriteConsoleEventArgs args)
        {
            // The batched console commands are serialized whole, so the job's console text appears
            // in the trace.
            return Write("BuildJob.BuildJobConsoleWrite", jobId, args);
        }

        Task IHostAgentEvents.AssignJobToCloud(int buildCloudId, HostAgentJobRequest job)
        {
            // The whole job request is serialized, unlike the build context in StartBuild, which
            // is reduced to its job id.
            return Write("HostAgent.AssignJobToCloud", buildCloudId, job);
        }

        Task IHostAgentEvents.JobFinished(string jobId)
        {
            return Write("HostAgent.JobFinished", jobId, null);
        }

        /// <summary>
        /// The cloud id is the id and the worker id is the argument; DecommissionWorker below uses
        /// the same layout.
        /// </summary>
        Task IHostAgentEvents.WorkerJobStarted(int buildCloudId, string workerId)
        {
            return Write("HostAgent.WorkerJobStarted", buildCloudId, workerId);
        }

        Task IHostAgentEvents.DecommissionWorker(int buildCloudId, string workerId)
        {
            return Write("HostAgent.DecommissionWorker", buildCloudId, workerId);
        }

        Task IHostAgentEvents.AddCloud(BuildCloudConfigurationModel cloud)
        {
            // Add, update and delete each trace the cloud id with its name and nothing more of the
            // configuration.
            return Write("HostAgent.AddCloud", cloud.BuildCloudId, cloud.Name);
        }

        Task IHostAgentEvents.UpdateCloud(BuildCloudConfigurationModel cloud)
        {
            return Write("HostAgent.UpdateCloud", cloud.BuildCloudId, cloud.Name);
        }

        Task IHostAgentEvents.DeleteCloud(BuildCloudConfigurationModel cloud)
        {
            return Write("HostAgent.DeleteCloud", cloud.BuildCloudId, cloud.Name);
        }

        Task IAgentEvents.StartAgentDeployment(AgentDeploymentContext agentContext)
        {
            // Traced with the job id, and with project name and build version joined by a space,
            // such as "Web 1.0.5".
            return Write("Agent.StartAgentDeployment", agentContext.JobId, agentContext.ProjectName + " " + agentContext.BuildVersion);
        }

        Task IDeploymentAgentEvents.StartAgentDeployment(AgentDeploymentContext agentContext)
        {
            // Same text as the IAgentEvents method; only the label tells the two callers apart.
            return Write("DeploymentAgent.StartAgentDeployment", agentContext.JobId, agentContext.ProjectName + " " + agentContext.BuildVersion);
        }

        Task IAccountEvents.AccountUpdated(int accountId, SessionAccountModel args)
        {
            // The whole session account model is serialized.
            return Write("Account.AccountUpdated", accountId, args);
        }

        Task IAccountEvents.AuthorizationUpdated(int accountId, AuthorizationUpdatedEventArgs args)
        {
            return Write("Account.AuthorizationUpdated", accountId, args);
        }

        Task IAccountEvents.ProjectAdded(int accountId, ProjectAddedEventArgs args)
        {
            return Write("Account.ProjectAdded", accountId, args);
        }

        Task IAccountEvents.ProjectUpdated(int accountId, ProjectUpdatedEventArgs args)
        {
            return Write("Account.ProjectUpdated", accountId, args);
        }

        Task IAccountEvents.ProjectDeleted(int accountId, ProjectDeletedEventArgs args)
        {
            return Write("Account.ProjectDeleted", accountId, args);
        }

        Task IAccountEvents.BuildAdded(int accountId, BuildAddedEventArgs args)
        {
            return Write("Account.BuildAdded", accountId, args);
        }

        Task IAccountEvents.BuildDetailsChanged(int accountId, BuildDetailsChangedEventArgs args)
        {
            // Account-level copy of BuildDetailsChanged; the project-level one below gets the same
            // args under a different label and id.
            return Write("Account.BuildDetailsChanged", accountId, args);
        }

        Task IAccountEvents.EnvironmentAdded(int accountId, EnvironmentAddedEventArgs args)
        {
            return Write("Account.EnvironmentAdded", accountId, args);
        }

        Task IAccountEvents.EnvironmentUpdated(int accountId, EnvironmentUpdatedEventArgs args)
        {
            return Write("Account.EnvironmentUpdated", accountId, args);
        }

        Task IAccountEvents.EnvironmentDeleted(int accountId, EnvironmentDeletedEventArgs args)
        {
            return Write("Account.EnvironmentDeleted", accountId, args);
        }

        Task IAccountEvents.ScheduleUpdated(int accountId, ScheduleUpdatedEventArgs args)
        {
            return Write("Account.ScheduleUpdated", accountId, args);
        }

        /// <summary>
        /// Project-level BuildAdded, keyed by project id where the account version uses the account
        /// id.
        /// </summary>
        Task IProjectEvents.BuildAdded(int projectId, BuildAddedEventArgs args)
        {
            return Write("Project.BuildAdded", projectId, args);
        }

        Task IProjectEvents.BuildJobsAdded(int projectId, BuildJobsAddedEventArgs args)
        {
            return Write("Project.BuildJobsAdded", projectId, args);
        }

        Task IProjectEvents.BuildDetailsChanged(int projectId, BuildDetailsChangedEventArgs args)
        {
            return Write("Project.BuildDetailsChanged", projectId, args);
        }

        Task IProjectEvents.BuildMessageAdded(int projectId, BuildMessageAddedEventArgs args)
        {
            return Write("Project.BuildMessageAdded", projectId, args);
        }

        Task IProjectEvents.BuildJobStatusChanged(int projectId, BuildJobStatusChangedEventArgs args)
        {
            return Write("Project.BuildJobStatusChanged", projectId, args);
        }

        Task IProjectEvents.BuildJobTestCountersUpdated(int projectId, BuildJobTestCountersUpdatedArgs args)
        {
            return Write("Project.BuildJobTestCountersUpdated", projectId, args);
        }

        Task IProjectEvents.DeploymentAdded(int projectId, ProjectDeploymentAddedEventArgs args)
        {
            return Write("Project.DeploymentAdded", projectId, args);
        }

        Task IProjectEvents.DeploymentJobsAdded(int projectId, DeploymentJobsAddedEventArgs args)
        {
            return Write("Project.DeploymentJobsAdded", projectId, args);
        }

        Task IProjectEvents.DeploymentStatusChanged(int projectId, DeploymentStatusChangedEventArgs args)
        {
            return Write("Project.DeploymentStatusChanged", projectId, args);
        }

        Task IProjectEvents.DeploymentMessageAdded(int projectId, DeploymentMessageAddedEventArgs args)
        {
            return Write("Project.DeploymentMessageAdded", projectId, args);
        }

        Task IProjectEvents.DeploymentJobStatusChanged(int projectId, DeploymentJobStatusChangedEventArgs args)
        {
            return Write("Project.DeploymentJobStatusChanged", projectId, args);
        }

        Task IDeploymentJobEvents.MessageAdded(string jobId, DeploymentJobMessageAddedEventArgs args)
        {
            return Write("DeploymentJob.MessageAdded", jobId, args);
        }

        Task IDeploymentJobEvents.ConsoleWriteLine(string jobId, string text, int? foregroundColor, int? backgroundColor)
        {
            // Only the text is traced. Both colours are dropped, and line versus plain write shows
            // only in the label.
            return Write("DeploymentJob.ConsoleWriteLine", jobId, text);
        }

        Task IDeploymentJobEvents.ConsoleWrite(string jobId, string text, int? foregroundColor, int? backgroundColor)
        {
            return Write("DeploymentJob.ConsoleWrite", jobId, text);
        }

        Task IDeploymentJobEvents.DeploymentJobConsoleWrite(string jobId, JobWriteConsoleEventArgs args)
        {
            // The batched form is serialized whole, unlike the two methods above.
            return Write("DeploymentJob.DeploymentJobConsoleWrite", jobId, args);
        }

        Task IDeploymentEnvironmentEvents.DeploymentAdded(int environmentId, EnvironmentDeploymentAddedEventArgs args)
        {
            // Environment-level events use the environment id as their id.
            return Write("DeploymentEnvironment.DeploymentAdded", environmentId, args);
        }

        Task IDeploymentEnvironmentEvents.DeploymentStatusChanged(int environmentId, DeploymentStatusChangedEventArgs args)
        {
            // Takes the same argument type as the project's DeploymentStatusChanged; only the
            // label and id differ.
            return Write("DeploymentEnvironment.DeploymentStatusChanged", environmentId, args);
        }
    }
}
