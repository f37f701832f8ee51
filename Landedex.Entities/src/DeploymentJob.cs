/*
 * Links a child job to its deployment; JobId is the primary key, so a given job can belong to at
 * most one deployment.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class DeploymentJob
    {
        #region Job

        [Key]
        [StringLength(128)]
        [ForeignKey("Job")]
        public string JobId { get; set; }
        public virtual Job Job { get; set; }

        #endregion

        #region Deployment

        [ForeignKey("Deployment")]
        public int DeploymentId { get; set; }
        public virtual Deployment Deployment { get; set; }

        #endregion
    }
}
