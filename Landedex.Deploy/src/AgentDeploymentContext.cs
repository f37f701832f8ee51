/*
 * Holds one build's account, project, build, job and commit details, plus its environment
 * variables, provider settings and artifacts. Every property is plainly settable and nothing is
 * validated.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Deploy
{
    public class AgentDeploymentContext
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
        public string RepositoryName { get; set; }
        public string RepositoryBranch { get; set; }
        public string RepositoryTag { get; set; }
        public string RepositoryCommitId { get; set; }
        public string RepositoryCommitAuthorName { get; set; }
        public string RepositoryCommitAuthorEmail { get; set; }
        public DateTimeOffset RepositoryCommitTimestamp { get; set; }
        public string RepositoryCommitMessage { get; set; }
        public string RepositoryCommitMessageExtended { get; set; }
        /// <summary>
        /// These are name/value lists, so a name can appear more than once and a lookup must scan
        /// the list. DeploymentContext instead keys its variables in a case-insensitive dictionary.
        /// </summary>
        public IList<Variable> EnvironmentVariables { get; private set; }
        public IList<Variable> ProviderSettings { get; private set; }
        public IList<DeployableArtifact> Artifacts { get; private set; }

        /// <summary>
        /// Only the constructor assigns the three lists, so they are never null and callers fill
        /// them in place rather than replacing them.
        /// </summary>
        public AgentDeploymentContext()
        {
            EnvironmentVariables = new List<Variable>();
            ProviderSettings = new List<Variable>();
            Artifacts = new List<DeployableArtifact>();
        }

        public class Variable
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }
    }
}
