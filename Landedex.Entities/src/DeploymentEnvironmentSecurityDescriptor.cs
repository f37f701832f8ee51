/*
 * Stores a security descriptor as JSON for a required DeploymentEnvironment, keyed by the integer
 * DeploymentEnvironmentId.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class DeploymentEnvironmentSecurityDescriptor
    {
        [Key]
        public int DeploymentEnvironmentId { get; set; }

        [Required]
        public virtual DeploymentEnvironment Environment { get; set; }

        public string SecurityDescriptorJson { get; set; }
    }
}
