/*
 * Runs one deployment job in this process. Deploy loads the job and does nothing unless it is
 * Running. It then resolves the provider named by the environment and builds a DeploymentContext
 * from the build, project and job, with environment variables, artifact links and provider
 * settings. Finally it calls the provider with a console that forwards output to the job's remote
 * console. The provider's token is cancelled either by the job's own token, which
 * DeploymentService.CancelDeploymentJob signals, or by the account's deployment timeout. Deploy
 * does not itself record the job's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Landedex.Deploy;
using Landedex.Entities;
using Landedex.Models;
using Landedex.RemoteConsole;
using ArtifactType = Landedex.Deploy.ArtifactType;
using DeployableArtifact = Landedex.Deploy.DeployableArtifact;

namespace Landedex.Services
{
    /// <summary>
    /// Runs a deployment job on the server: the provider the environment names, with the
    /// environment's provider settings and variables (the deployment's own variables win), the
    /// build job's artifacts, and the job's console streamed to its listeners. The job is
    /// cancelled through its token, and when the account's deployment timeout runs out.
    /// </summary>
    public class DeploymentWorkerService : IDeploymentWorkerService
    {
        /// <summary>
        /// Lifetime, in minutes, requested for the artifact download links handed to the provider.
        /// </summary>
        private const int ARTIFACT_URL_LEASE_MINUTES = 60;
        /// <summary>
        /// Used when the account sets no deployment timeout.
        /// </summary>
        private const int DEFAULT_DEPLOYMENT_TIMEOUT_MINUTES = 20;

        private ILifetimeScope scope;
        private IDeploymentJobService deploymentJobService;
        private IDeploymentService deploymentService;
        private IDeploymentEnvironmentService environmentService;
        private IBuildJobService buildJobService;
        private ICancellationTokenService cancellationTokenService;
        private IBuildService buildService;

        public DeploymentWorkerService(ILifetimeScope scope, IDeploymentJobService deploymentJobService, IDeploymentService deploymentService,
            IDeploymentEnvironmentService environmentService, IBuildJobService buildJobService, ICancellationTokenService cancellationTokenService, IBuildService buildService)
        {
            this.scope = scope;
            this.deploymentJobService = deploymentJobService;
            this.deploymentService = deploymentService;
            this.environmentService = environmentService;
            this.buildJobService = buildJobService;
            this.cancellationTokenService = cancellationTokenService;
            this.buildService = buildService;
        }

        public async Task Deploy(string jobId)
        {
            var job = deploymentJobService.GetJob(jobId);
            if (job == null)
            {
                throw new ResourceNotFoundException("Deployment job '{0}' was not found", jobId);
            }
            if (!BuildStatus.IsRunning(job.Job.Status))
            {
                // A job cancelled before it started is not run.
                return;
            }

            var deployment = deploymentService.GetDeployment(job.DeploymentId);
            var environment = environmentService.ToModel(deployment.DeploymentEnvironment);
            // An unknown provider key throws before any console output is written.
            var provider = scope.ResolveOptionalKeyed<IDeploymentProvider>(environment.Provider);
            if (provider == null)
            {
                throw new InvalidOperationException($"Unknown deployment provider '{environment.Provider}'.");
            }

            var buildJob = deployment.BuildJob;
            var build = buildJob.Build;
            var project = build.Project;
            // Example: a null DeploymentTimeoutMinutes gives 20 minutes, and 5 gives 5.
            var timeout = TimeSpan.FromMinutes(project.Account.DeploymentTimeoutMinutes ?? DEFAULT_DEPLOYMENT_TIMEOUT_MINUTES);

            // Linked source: cancelling the job's token cancels this one too, while the
            // CancelAfter timeout cancels only this one, not the job's token.
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenService.GetToken(jobId)))
            {
                cancellation.CancelAfter(timeout);
                var context = new DeploymentContext
                {
                    AccountName = project.Account.Name,
                    ProjectId = project.ProjectId,
                    ProjectName = project.Name,
                    ProjectSlug = project.Slug,
                    BuildId = build.BuildId,
                    BuildNumber = build.BuildNumber,
                    BuildVersion = build.Version,
                    BuildJobId = buildJob.JobId,
                    JobId = jobId,
                    JobName = job.Job.Name,
                    RepositoryName = project.RepositoryName,
                    RepositoryBranch = build.Branch,
                    RepositoryTag = build.Tag,
                    RepositoryCommitId = build.CommitId,
                    RepositoryCommitAuthorName = build.AuthorName,
                    RepositoryCommitAuthorEmail = build.AuthorEmail,
                    RepositoryCommitTimestamp = build.Committed,
                    RepositoryCommitMessage = buildService.GetBuildBriefMessage(build.Message),
                    RepositoryCommitMessageExtended = buildService.GetBuildExtendedMessage(build.Message)
                };

                // Environment variables go in first, then the deployment's own settings overwrite
                // any variable with the same name.
                foreach (var variable in environment.Settings?.EnvironmentVariables ?? new List<SecurableVariable>())
                {
                    context.EnvironmentVariables[variable.Name] = variable.Value?.Value;
                }
                if (deployment.Settings != null && deployment.Settings.SettingsJson != null)
                {
                    foreach (var variable in JsonUtility.Deserialize<DeploymentSettingsModel>(deployment.Settings.SettingsJson).EnvironmentVariables)
                    {
                        context.EnvironmentVariables[variable.Name] = variable.Value;
                    }
                }

                foreach (var artifact in await buildJobService.GetDownloadableArtifacts(buildJob, ARTIFACT_URL_LEASE_MINUTES))
                {
                    ArtifactType type;
                    // A type that does not parse leaves the enum's default value; a missing size
                    // becomes 0.
                    Enum.TryParse(artifact.Type, true, out type);
                    context.Artifacts.Add(new DeployableArtifact { FileName = artifact.FileName, Name = artifact.Name, Type = type, Size = artifact.Size ?? 0, Url = artifact.Url });
                }

                // Setting names are matched ignoring case; two settings whose names differ only in
                // case make ToDictionary throw.
                var providerSettings = (environment.Settings?.ProviderSettings ?? new List<SecurableVariable>())
                    .ToDictionary(s => s.Name, s => s.Value?.Value, StringComparer.OrdinalIgnoreCase);

                // The console runs on its own token, separate from the deployment's, so output
                // keeps flowing after cancellation until the finally block.
                var consoleClient = (IRemoteConsoleClient)scope.Resolve<IDeploymentJobRemoteConsoleClient>();
                var consoleRunning = new CancellationTokenSource();
                var remoteConsole = new JobRemoteConsole(jobId, consoleClient, consoleRunning.Token);
                var console = new DeploymentConsole(remoteConsole);
                try
                {
                    console.WriteLine($"Deploying {project.Name} {build.Version} to {environment.Name} using {environment.Provider} provider", ConsoleColor.Cyan);
                    await provider.Deploy(console, context, providerSettings, cancellation.Token);
                }
                finally
                {
                    // Gives queued console output up to 5 seconds to be sent, then stops the
                    // console, whether the provider succeeded, threw or was cancelled.
                    await Task.WhenAny(remoteConsole.WaitSendComplete(), Task.Delay(TimeSpan.FromSeconds(5)));
                    consoleRunning.Cancel();
                }
            }
        }
    }
}
