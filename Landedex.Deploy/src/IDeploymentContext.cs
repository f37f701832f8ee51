/*
 * Read-only view of a deployment's account, project, build, job and commit details, environment
 * variables and artifacts, as received by IDeploymentProvider.Deploy.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Deploy
{
    public interface IDeploymentContext
    {
        string AccountName { get; }
        int ProjectId { get; }
        string ProjectName { get; }
        string ProjectSlug { get; }
        int BuildId { get; }
        int BuildNumber { get; }
        string BuildVersion { get; }
        string BuildJobId { get; }
        string JobId { get; }
        string JobName { get; }
        string RepositoryName { get; }
        string RepositoryBranch { get; }
        /// <summary>
        /// RepositoryTag is the only member with a setter, so code holding just this interface can
        /// still change the tag.
        /// </summary>
        string RepositoryTag { get; set; }
        string RepositoryCommitId { get; }
        string RepositoryCommitAuthorName { get; }
        string RepositoryCommitAuthorEmail { get; }
        DateTimeOffset RepositoryCommitTimestamp { get; }
        string RepositoryCommitMessage { get; }
        string RepositoryCommitMessageExtended { get; }
        IDictionary<string, string> EnvironmentVariables { get; }
        IList<DeployableArtifact> Artifacts { get; }
    }
}
