using System;
using System.Collections.Generic;
using System.Net.Http;
using Landedex.RemoteConsole;

namespace Landedex.Deploy
{
    /// <summary>
    /// Represents an LandeDex deployment.
    /// </summary>
    public interface IDeploymentContext
    {
        /// <summary>
        /// Gets the account name.
        /// </summary>
        string AccountName { get; }

        /// <summary>
        /// Gets the project identifier.
        /// </summary>
        int ProjectId { get; }

        /// <summary>
        /// Gets the project name.
        /// </summary>
        string ProjectName { get; }

        /// <summary>
        /// Gets the project slug.
        /// </summary>
        string ProjectSlug { get; }

        /// <summary>
        /// Gets the build id.
        /// </summary>
        int BuildId { get; }

        /// <summary>
        /// Gets the build number.
        /// </summary>
        int BuildNumber { get; }

        /// <summary>
        /// Gets the build version.
        /// </summary>
        string BuildVersion { get; }

        /// <summary>
        /// Gets the build job id.
        /// </summary>
        string BuildJobId { get; }

        /// <summary>
        /// Gets the job id.
        /// </summary>
        string JobId { get; }

        /// <summary>
        /// Gets the job name.
        /// </summary>
        string JobName { get; }

        /// <summary>
        /// Gets the repository name.
        /// </summary>
        string RepositoryName { get; }

        /// <summary>
        /// Gets the branch name.
        /// </summary>
        string RepositoryBranch { get; }

        /// <summary>
        /// Gets or sets the tag name.
        /// </summary>
        string RepositoryTag { get; set; }

        /// <summary>
        /// Gets the commit identifier.
        /// </summary>
        string RepositoryCommitId { get; }

        /// <summary>
        /// Gets the commit author name.
        /// </summary>
        string RepositoryCommitAuthorName { get; }

        /// <summary>
        /// Gets the commit author email.
        /// </summary>
        string RepositoryCommitAuthorEmail { get; }

        /// <summary>
        /// Gets the commit timestamp.
        /// </summary>
        DateTimeOffset RepositoryCommitTimestamp { get; }

        /// <summary>
        /// Gets the commit message.
        /// </summary>
        string RepositoryCommitMessage { get; }

        /// <summary>
        /// Gets the extended commit message.
        /// </summary>
        string RepositoryCommitMessageExtended { get; }

        /// <summary>
        /// Allows to communicate with the console instance on the dev machine.
        /// </summary>
        IRemoteConsole Console { get; }

        /// <summary>
        /// Returns variables declared in environment of the job.
        /// </summary>
        IDictionary<string, string> EnvironmentVariables { get; }

        /// <summary>
        /// Artifacts available for deployment.
        /// </summary>
        IList<DeployableArtifact> Artifacts { get; }
    }
}
