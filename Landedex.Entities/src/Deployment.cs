/*
 * Persists one deployment: the environment it targets and the optional project and build job it
 * came from. Its JSON settings are kept in a one-to-one row. It also holds its log messages, its
 * child jobs, and its status with start and finish times.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class Deployment
    {
        /// <summary>
        /// Starting both collections empty lets a new deployment collect messages and child jobs
        /// before it is saved.
        /// </summary>
        public Deployment()
        {
            Messages = new HashSet<DeploymentMessage>();
            Jobs = new HashSet<DeploymentJob>();
        }

        public int DeploymentId { get; set; }

        #region Project

        /// <summary>
        /// Nullable, so a deployment can exist with no project.
        /// </summary>
        [ForeignKey("Project")]
        public int? ProjectId { get; set; }
        public virtual Project Project { get; set; }

        #endregion

        #region Job

        /// <summary>
        /// Capped at 128 characters like Job.JobId and DeploymentJob.JobId, so the same id values
        /// fit in each of them.
        /// </summary>
        [ForeignKey("BuildJob")]
        [StringLength(128)]
        public string JobId { get; set; }
        public virtual BuildJob BuildJob { get; set; }

        #endregion
      
        #region Settings

        public virtual DeploymentSettings Settings { get; set; }

        #endregion
        
        #region DeploymentEnvironment

        /// <summary>
        /// Not nullable and without an attribute, it is matched to the DeploymentEnvironment
        /// navigation by name under Entity Framework convention, so every deployment must reference
        /// an environment.
        /// </summary>
        public int DeploymentEnvironmentId { get; set; }
        public virtual DeploymentEnvironment DeploymentEnvironment { get; set; }

        #endregion

        #region Deployment log messages

        public virtual ICollection<DeploymentMessage> Messages { get; set; }

        #endregion

        #region Child jobs

        /// <summary>
        /// Contains ids of child build jobs for this deployment
        /// </summary>
        public virtual ICollection<DeploymentJob> Jobs { get; set; }

        #endregion

        #region Execution information

        [StringLength(20)]
        public string Status { get; set; }
        public DateTimeOffset? Started { get; set; }
        public DateTimeOffset? Finished { get; set; }

        #endregion

        #region Properties

        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }

        public bool IsDeleted { get; set; }

        #endregion
    }
}
