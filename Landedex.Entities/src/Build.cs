/*
 * Records one build of a project: the commit it ran on, its author and committer, pull-request
 * details, NuGet publishing switches, status and timing, plus its messages and jobs. Branch, tag
 * and pull request are each stored twice, once as text on the build and once as an optional link
 * to the BuildBranch, BuildTag or BuildPullRequest row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class Build
    {
        public int BuildId { get; set; }

        [ForeignKey("Project")]
        public int ProjectId { get; set; }

        public virtual Project Project { get; set; }

        public virtual ICollection<BuildMessage> Messages { get; set; }

        public virtual ICollection<BuildJob> Jobs { get; set; }
        
        /// <summary>
        /// BuildNumber is separate from the BuildId key, and nothing here makes it unique.
        /// </summary>
        public int BuildNumber { get; set; }

        [StringLength(200)]
        public string Version { get; set; }

        public string Message { get; set; }

        [StringLength(200)]
        public string Branch { get; set; }

        [StringLength(200)]
        public string Tag { get; set; }

        public string CommitId { get; set; }

        public System.DateTimeOffset Committed { get; set; }

        public string AuthorName { get; set; }

        public string AuthorEmail { get; set; }

        public string AuthorUsername { get; set; }

        public string CommitterName { get; set; }

        public string CommitterEmail { get; set; }

        public string CommitterUsername { get; set; }

        public bool FastFinish { get; set; }

        public bool ConfigureNuGetProjectSource { get; set; }

        public bool ConfigureNuGetAccountSource { get; set; }

        public bool DisableNuGetPublishOnPullRequests { get; set; }

        public bool DisableNuGetPublishForOctopusPackages { get; set; }

        /// <summary>
        /// The 20-character limit matches BuildPullRequest.Id.
        /// </summary>
        [StringLength(20)]
        public string PullRequestId { get; set; }

        public string PullRequestName { get; set; }

        public string PullRequestHeadCommitId { get; set; }

        public string PullRequestHeadRepository { get; set; }

        public string PullRequestHeadBranch { get; set; }

        /// <summary>
        /// All three links are nullable and independent, so a build may have none, one or several
        /// of them.
        /// </summary>
        [ForeignKey("BuildBranch")]
        public int? BuildBranchId { get; set; }

        public virtual BuildBranch BuildBranch { get; set; }

        [ForeignKey("BuildTag")]
        public int? BuildTagId { get; set; }

        public virtual BuildTag BuildTag { get; set; }

        [ForeignKey("BuildPullRequest")]
        public int? BuildPullRequestId { get; set; }

        public virtual BuildPullRequest BuildPullRequest { get; set; }

        /// <summary>
        /// Status is free text of at most 20 characters, and Started and Finished stay null until
        /// something sets them.
        /// </summary>
        [StringLength(20)]
        public string Status { get; set; }

        public DateTimeOffset? Started { get; set; }

        public DateTimeOffset? Finished { get; set; }

        public DateTimeOffset Created { get; set; }

        public DateTimeOffset? Updated { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// Creating the sets here lets code add messages and jobs to a new Build without a null
        /// check. A HashSet drops an added item only when it equals one already present by that
        /// item's own Equals.
        /// </summary>
        public Build()
        {
            this.Messages = new HashSet<BuildMessage>();
            this.Jobs = new HashSet<BuildJob>();
        }
    }
}
