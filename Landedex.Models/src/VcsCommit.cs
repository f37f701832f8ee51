/*
 * Carries one commit's details: its id, branch or tag, author and committer names, emails and
 * usernames, changed files, message, pull request fields, LandedexYml text, timestamp and a
 * webhook details map.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class VcsCommit
    {
        public string CommitId { get; set; }
        public string Branch { get; set; }
        public string Tag { get; set; }
        public string AuthorName { get; set; }
        public string AuthorEmail { get; set; }
        public string AuthorUsername { get; set; }
        public string CommitterName { get; set; }
        public string CommitterEmail { get; set; }
        public string CommitterUsername { get; set; }
        public IList<string> CommitFiles { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// The pull request fields are all strings, the id included, and stay null when nothing
        /// sets them.
        /// </summary>
        public string PullRequestId { get; set; }
        public string PullRequestName { get; set; }
        public string PullRequestHeadCommitId { get; set; }
        public string PullRequestHeadRepository { get; set; }
        public string PullRequestHeadBranch { get; set; }
        public string LandedexYml { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public IDictionary<string, string> WebhookDetails { get; set; }
    }
}
