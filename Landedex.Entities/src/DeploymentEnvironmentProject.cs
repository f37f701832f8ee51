/*
 * Join row linking one deployment environment to one project; ProjectId has no attribute and is
 * paired with the Project navigation by Entity Framework naming convention.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class DeploymentEnvironmentProject
    {
        #region DeploymentEnvironment

        [ForeignKey("DeploymentEnvironment")]
        public int DeploymentEnvironmentId { get; set; }
        public virtual DeploymentEnvironment DeploymentEnvironment { get; set; }

        #endregion

        #region Project

        public int ProjectId { get; set; }
        public virtual Project Project { get; set; }

        #endregion
    }
}
