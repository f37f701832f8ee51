/*
 * Attaches a tag name of up to 30 characters to a deployment environment; each tag is a separate
 * row with its own id, so an environment can carry many tags.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class DeploymentEnvironmentTag
    {
        public int DeploymentEnvironmentTagId { get; set; }

        #region DeploymentEnvironment

        [ForeignKey("DeploymentEnvironment")]
        public int DeploymentEnvironmentId { get; set; }
        public virtual DeploymentEnvironment DeploymentEnvironment { get; set; }

        #endregion

        [StringLength(30)]
        public string Name { get; set; }
    }
}
