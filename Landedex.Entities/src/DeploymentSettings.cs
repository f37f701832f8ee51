/*
 * Holds a deployment's settings as a JSON string, keyed by the deployment's id, so each deployment
 * has at most one settings row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class DeploymentSettings
    {
        [Key]
        public int DeploymentId { get; set; }
        [Required]
        public virtual Deployment Deployment { get; set; }

        public string SettingsJson { get; set; }
    }
}
