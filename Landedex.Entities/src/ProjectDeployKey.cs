/*
 * Holds a project's public and private key strings in a row keyed by the project id, so a project
 * has at most one such row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class ProjectDeployKey
    {
        #region Project

        [Key]
        public int ProjectId { get; set; }

        [Required]
        public virtual Project Project { get; set; }

        #endregion

        public string PublicKey { get; set; }
        public string PrivateKey { get; set; }
    }
}
