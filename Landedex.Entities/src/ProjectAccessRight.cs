/*
 * Grants or denies one named right on a project to one role, storing the project id, the role id,
 * a right name of up to 30 characters and an Allowed flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class ProjectAccessRight : IAccessRight
    {
        #region Project

        [ForeignKey("Project")]
        public int ProjectId { get; set; }
        public virtual Project Project { get; set; }

        #endregion

        #region Role

        [ForeignKey("Role")]
        public int RoleId { get; set; }
        public virtual Role Role { get; set; }

        #endregion

        [StringLength(30)]
        public string RightName { get; set; }

        public bool Allowed { get; set; }
    }
}
