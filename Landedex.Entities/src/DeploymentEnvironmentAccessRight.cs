/*
 * Grants or denies one named right on a deployment environment to one role. Each row ties an
 * environment and a role to a right name of up to 30 characters and an Allowed flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class DeploymentEnvironmentAccessRight : IAccessRight
    {
        #region DeploymentEnvironment

        [ForeignKey("DeploymentEnvironment")]
        public int DeploymentEnvironmentId { get; set; }
        public virtual DeploymentEnvironment DeploymentEnvironment { get; set; }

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
