/*
 * Deploys by sending the deployment to remote agents and then checking how many agents picked it
 * up. Deploy copies the deployment context into an AgentDeploymentContext: environment variables
 * and provider settings become name/value lists, and artifacts are kept only when a setting names
 * them. It signals the agents through deploymentAgentEvents and then calls WaitAllAgentsStarted.
 * That method waits a fixed time and counts the jobs in the deployment. Deploy must run first,
 * because it stores the console that WaitAllAgentsStarted writes to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Landedex.Deploy;

namespace Landedex.Services
{
    /// <summary>
    /// Sends a message to connected agents to start deployment and waits until enough agents have started it.
    /// </summary>
    public class AgentDeploymentProvider : IDeploymentProvider
    {
        private IDeploymentAgentEvents deploymentAgentEvents;
        /// <summary>
        /// Used to open a child scope after the wait, so the job and deployment services are
        /// resolved fresh and disposed together with that scope.
        /// </summary>
        private ILifetimeScope parentScope;
        /// <summary>
        /// Assigned at the start of Deploy and read by WaitAllAgentsStarted. It is null until
        /// Deploy has run.
        /// </summary>
        private IDeploymentConsole _console;

        public AgentDeploymentProvider(IDeploymentAgentEvents deploymentAgentEvents, ILifetimeScope parentScope)
        {
            this.deploymentAgentEvents = deploymentAgentEvents;
            this.parentScope = parentScope;
        }

        public async Task Deploy(IDeploymentConsole console, IDeploymentContext context, IDictionary<string, string> providerSettings, CancellationToken cancellationToken)
        {
            _console = console;

            // send signal to agent
            _console.WriteLine($"Sending message to connected LandeDex agents to start deployment...");

            var deploymentContext = new AgentDeploymentContext
            {
                AccountName = context.AccountName,
                ProjectId = context.ProjectId,
                ProjectName = context.ProjectName,
                ProjectSlug = context.ProjectSlug,
                BuildId = context.BuildId,
                BuildNumber = context.BuildNumber,
                BuildVersion = context.BuildVersion,
                BuildJobId = context.BuildJobId,
                JobId = context.JobId,
                RepositoryName = context.RepositoryName,
                RepositoryBranch = context.RepositoryBranch,
                RepositoryTag = context.RepositoryTag,
                RepositoryCommitId = context.RepositoryCommitId,
                RepositoryCommitAuthorName = context.RepositoryCommitAuthorName,
                RepositoryCommitAuthorEmail = context.RepositoryCommitAuthorEmail,
                RepositoryCommitTimestamp = context.RepositoryCommitTimestamp,
                RepositoryCommitMessage = context.RepositoryCommitMessage,
                RepositoryCommitMessageExtended = context.RepositoryCommitMessageExtended
            };

            // convert dictionaries to lists of tuples
            foreach (var e in context.EnvironmentVariables)
            {
                // Every entry is copied as a name/value pair, in the dictionary's enumeration
                // order.
                deploymentContext.EnvironmentVariables.Add(new AgentDeploymentContext.Variable { Name = e.Key, Value = e.Value });
            }
            foreach (var ps in providerSettings)
            {
                deploymentContext.ProviderSettings.Add(new AgentDeploymentContext.Variable { Name = ps.Key, Value = ps.Value });
            }

            // add only artifacts that specified provider setting starting with "ArtifactName." like "web." or "edms."
            foreach (var artifact in context.Artifacts)
            {
                // The match ignores case and needs the dot. For example, a setting "web.path"
                // selects an artifact named "Web", but an artifact named "we" is not selected.
                // Artifacts with no name are never sent.
                if (!string.IsNullOrEmpty(artifact.Name) && 
                    providerSettings.Any(ps => ps.Key.StartsWith(artifact.Name + ".", StringComparison.InvariantCultureIgnoreCase)))
                {
                    deploymentContext.Artifacts.Add(artifact);
                }
            }
            
            // agents_expected defaults to 1 and must not be negative. agents_timeout is in
            // seconds, defaults to 10 and must be between 5 and 60.
            var agentsExpected = GetSetting(providerSettings, "agents_expected", 1, 0, int.MaxValue);
            var agentsTimeOut = GetSetting(providerSettings, "agents_timeout", 10, 5, 60);
            
            // The agents are signalled before the wait starts, so the whole timeout is time they
            // have to pull the job.
            await deploymentAgentEvents.StartAgentDeployment(deploymentContext);

            // wait until all agents are connected and pulled deployment job
            await WaitAllAgentsStarted(context, agentsExpected, agentsTimeOut, cancellationToken);
        }

        /// <summary>
        /// The key lookup takes the first setting whose name matches, ignoring case. A missing key
        /// gives a default pair with a null Value, so the default is kept, and so is it for a blank
        /// value. Non-integer text throws. The range check also applies to the default. For
        /// example, agents_timeout "90" throws because it is above 60, and "" yields 10.
        /// </summary>
        private static int GetSetting(IDictionary<string, string> providerSettings, string settingName, int defaultValue, int minValue, int maxValue)
        {
            int settingValue = defaultValue;
            var agentsExpectedSetting = providerSettings.FirstOrDefault(s => s.Key.Equals(settingName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(agentsExpectedSetting.Value) &&
                !int.TryParse(agentsExpectedSetting.Value, out settingValue))
            {
                throw new Exception($"Provider setting '{settingName}' has invalid (non-integer) value '{agentsExpectedSetting.Value}'");
            }

            if (settingValue < minValue)
            {
                throw new Exception($"Provider setting '{settingName}' cannot be less than '{minValue}'");
            }

            if (settingValue > maxValue)
            {
                throw new Exception($"Provider setting '{settingName}' cannot be greater than '{maxValue}'");
            }

            return settingValue;
        }

        /// <summary>
        /// There is no polling. The method waits the full timeout once and then counts a single
        /// time.
        /// </summary>
        private async Task WaitAllAgentsStarted(IDeploymentContext context, int agentsExpected, int agentsTimeOut, CancellationToken cancellationToken)
        {
            _console.WriteLine($"Waiting for remote deployment agents to start deployment...");

            // If cancellation happens during the delay, Task.Delay throws TaskCanceledException.
            // The check that follows covers cancellation that arrives right as the delay ends.
            await Task.Delay(TimeSpan.FromSeconds(agentsTimeOut), cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();


            int connectedAgentsCount = 0;
            bool deploymentsStarted = false;
            using (var scope = parentScope.BeginLifetimeScope())
            {
                var deploymentJobService = scope.Resolve<IDeploymentJobService>();
                var deploymentService = scope.Resolve<IDeploymentService>();

                // The job with the current job id leads to its deployment, and the count is taken
                // over all jobs of that deployment.
                var deploymentJob = deploymentJobService.GetJob(context.JobId);
                var deployment = deploymentService.GetDeployment(deploymentJob.DeploymentId);

                // exclude first finished job started by runner
                connectedAgentsCount = deployment.Jobs.Count() - 1;

                // For example, with 3 jobs the count is 2: agents_expected 2 passes and 3 fails.
                // If the deployment has no jobs, the count is -1, which fails even when
                // agents_expected is 0.
                deploymentsStarted = connectedAgentsCount >= agentsExpected;
            }

            if (deploymentsStarted)
            {
                _console.WriteLine($"{connectedAgentsCount} {(connectedAgentsCount == 1 ? "agent" : "agents")} started deployment (minimum: {agentsExpected})", ConsoleColor.Green);
            }
            else
            {
                // Too few agents ends Deploy with an exception. Its message is the same count text
                // that a success would print.
                throw new Exception($"{connectedAgentsCount} {(connectedAgentsCount == 1 ? "agent" : "agents")} started deployment (minimum: {agentsExpected})");
            }
        }
    }

    
}
