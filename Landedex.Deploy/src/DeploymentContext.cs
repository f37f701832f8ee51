/*
 * Implements IDeploymentContext, turning its read-only members into settable properties so the
 * context can be filled in before it is passed to IDeploymentProvider.Deploy.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Deploy
{
    public class DeploymentContext : IDeploymentContext
    {
        public string AccountName { get; set; }
        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectSlug { get; set; }
        public int BuildId { get; set; }
        public int BuildNumber { get; set; }
        public string BuildVersion { get; set; }
        public string BuildJobId { get; set; }
        public string JobId { get; set; }
        public string JobName { get; set; }
        public string RepositoryName { get; set; }
        public string RepositoryBranch { get; set; }
        public string RepositoryTag { get; set; }
        public string RepositoryCommitId { get; set; }
        public string RepositoryCommitAuthorName { get; set; }
        public string RepositoryCommitAuthorEmail { get; set; }
        public DateTimeOffset RepositoryCommitTimestamp { get; set; }
        public string RepositoryCommitMessage { get; set; }
        public string RepositoryCommitMessageExtended { get; set; }
        public IDictionary<string, string> EnvironmentVariables { get; private set; }
        public IList<DeployableArtifact> Artifacts { get; private set; }

        /// <summary>
        /// Both collections are created here and their setters are private, so they are never null.
        /// </summary>
        public DeploymentContext()
        {
            // Keys compare with OrdinalIgnoreCase, so "Path" and "PATH" are one entry. Setting
            // either through the indexer overwrites that entry, while calling Add with a duplicate
            // differing only in case throws.
            EnvironmentVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Artifacts = new List<DeployableArtifact>();
        }
    }
}
