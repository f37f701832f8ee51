/*
 * Keeps one branch name for a project together with the times it was first and last built, so
 * builds can point at it through BuildBranchId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class BuildBranch
    {
        public int BuildBranchId { get; set; }

        [ForeignKey("Project")]
        public int ProjectId { get; set; }

        public virtual Project Project { get; set; }

        /// <summary>
        /// Required and capped at 200 characters, the same limit as Build.Branch.
        /// </summary>
        [Required, StringLength(200)]
        public string Name { get; set; }

        public DateTimeOffset FirstBuilt { get; set; }

        public DateTimeOffset LastBuilt { get; set; }
    }
}
