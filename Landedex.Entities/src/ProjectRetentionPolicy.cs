/*
 * Keeps one project's build retention settings in a row keyed by the project id, so a project has
 * at most one policy.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    /// <summary>
    /// Specifies when project builds should be removed
    /// </summary>
    public class ProjectRetentionPolicy
    {
        #region Project

        [Key]
        public int ProjectId { get; set; }

        [Required]
        public virtual Project Project { get; set; }

        #endregion
                
        #region Policy

        public bool DisableRetentionPolicy { get; set; }
        /// <summary>
        /// A plain int, so a new policy holds 0 here; the three Except strings that follow are
        /// unbounded text.
        /// </summary>
        public int DeleteBuildsOlderThanDays { get; set; }
        public bool ExceptBuildsWithNugetPackages { get; set; }
        public bool ExceptDeployedBuilds { get; set; }
        public string ExceptBranchBuilds { get; set; }
        public string ExceptTagBuilds { get; set; }
        public string ExceptBuildsWithMessage { get; set; }

        #endregion

        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
