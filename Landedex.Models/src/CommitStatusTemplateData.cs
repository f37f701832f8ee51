/*
 * Build data for commit status templates. It resembles the notification data but has no status,
 * times, URLs, messages or jobs, and it adds branch and tag flags and the pull request name.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Build data handed to commit status templates.
    /// </summary>
    public class CommitStatusTemplateData
    {
        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public int BuildId { get; set; }
        public int BuildNumber { get; set; }
        public string BuildVersion { get; set; }
        public string RepositoryProvider { get; set; }
        public string RepositoryScm { get; set; }
        public string RepositoryName { get; set; }
        public string Branch { get; set; }
        public string Tag { get; set; }
        public string CommitId { get; set; }
        public string CommitAuthor { get; set; }
        public string CommitAuthorEmail { get; set; }
        public string CommitAuthorUsername { get; set; }
        public string CommitMessage { get; set; }
        public string CommitMessageExtended { get; set; }
        public string CommitDate { get; set; }
        public string CommitterName { get; set; }
        public string CommitterEmail { get; set; }
        public bool IsPullRequest { get; set; }
        /// <summary>
        /// IsPullRequest, IsBranch and IsTag are separate flags; nothing here keeps exactly one of
        /// them set.
        /// </summary>
        public bool IsBranch { get; set; }
        public bool IsTag { get; set; }
        /// <summary>
        /// Both pull request fields are text for templates to insert.
        /// </summary>
        public string PullRequestId { get; set; }
        public string PullRequestName { get; set; }
    }
}
