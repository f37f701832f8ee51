/*
 * Keeps one deployment environment's settings as a JSON string, keyed by the environment's id, so
 * there is at most one row per environment.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class DeploymentEnvironmentSettings
    {
        [Key]
        public int DeploymentEnvironmentId { get; set; }
        [Required]
        public virtual DeploymentEnvironment DeploymentEnvironment { get; set; }

        public string SettingsJson { get; set; }
    }
}
