/*
 * Records a tag name built in a project, with the times it was first and last built; the name is
 * required and capped at 200 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class BuildTag
    {
        public int BuildTagId { get; set; }
        [ForeignKey("Project")]
        public int ProjectId { get; set; }
        public virtual Project Project { get; set; }
        [Required]
        [StringLength(200)]
        public string Name { get; set; }
        public DateTimeOffset FirstBuilt { get; set; }
        public DateTimeOffset LastBuilt { get; set; }
    }
}
