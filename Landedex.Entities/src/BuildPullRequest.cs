/*
 * Keeps one pull request of a project with its title and the times it was first and last built, so
 * builds can point at it through BuildPullRequestId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class BuildPullRequest
    {
        [Key]
        public int BuildPullRequestId { get; set; }

        [ForeignKey("Project")]
        public int ProjectId { get; set; }

        public virtual Project Project { get; set; }

        /// <summary>
        /// Id is the pull request's own identifier as text, distinct from the BuildPullRequestId
        /// key, and its 20-character limit matches Build.PullRequestId.
        /// </summary>
        [Required, StringLength(20)]
        public string Id { get; set; }

        [StringLength(200)]
        public string Title { get; set; }

        public DateTimeOffset FirstBuilt { get; set; }

        public DateTimeOffset LastBuilt { get; set; }
    }
}
