/*
 * Full record of one build: identity, number and version, commit and author details, pull request
 * data, messages, jobs, status and timestamps.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class BuildModel
    {
        /// <summary>
        /// Starts Jobs and Messages as empty lists so items can be added without a null check; the
        /// setters can still replace them, even with null.
        /// </summary>
        public BuildModel()
        {
            Jobs = new List<BuildJobModel>();
            Messages = new List<BuildMessageModel>();
        }

        public int BuildId { get; set; }
        public int ProjectId { get; set; }
        public IList<BuildJobModel> Jobs { get; set; }

        public int BuildNumber { get; set; }
        public string Version { get; set; }
        public string Message { get; set; }
        public string MessageExtended { get; set; }
        public string Branch { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// IsTag is stored on its own, so nothing here keeps it in step with Tag.
        /// </summary>
        public bool IsTag { get; set; }

        /// <summary>
        /// Author and committer are kept apart, as Git records them separately.
        /// </summary>
        public string CommitId { get; set; }
        public string AuthorName { get; set; }
        public string AuthorEmail { get; set; }
        public string AuthorUsername { get; set; }
        public string CommitterName { get; set; }
        public string CommitterEmail { get; set; }
        public string CommitterUsername { get; set; }
        /// <summary>
        /// Nullable, so a build can have no known commit time.
        /// </summary>
        public DateTimeOffset? Committed { get; set; }

        /// <summary>
        /// All pull request fields are strings and stay null for a build not tied to a pull
        /// request.
        /// </summary>
        public string PullRequestId { get; set; }
        public string PullRequestName { get; set; }
        public string PullRequestHeadCommitId { get; set; }
        public string PullRequestHeadRepository { get; set; }
        public string PullRequestHeadBranch { get; set; }

        public IList<BuildMessageModel> Messages { get; set; }

        public string Status { get; set; }

        public DateTimeOffset? Started { get; set; }
        public DateTimeOffset? Finished { get; set; }
        public DateTimeOffset? Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
