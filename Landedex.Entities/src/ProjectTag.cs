/*
 * Attaches a tag name of up to 30 characters to a project; each tag is its own row, so a project
 * can carry many tags.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class ProjectTag
    {
        public int ProjectTagId { get; set; }

        #region Project

        [ForeignKey("Project")]
        public int ProjectId { get; set; }
        public virtual Project Project { get; set; }

        #endregion

        [StringLength(30)]
        public string Name { get; set; }
    }
}
