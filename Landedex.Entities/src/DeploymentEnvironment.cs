/*
 * Persists an account's deployment environment: its name, provider and access key, and a separate
 * JSON settings row. It also holds its tags, role access rights, the deployments made to it, and
 * the projects listed for it together with the ProjectsMode number.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class DeploymentEnvironment
    {
        /// <summary>
        /// Deployments, Tags and AccessRights start empty, but Projects is not set here and stays
        /// null on a new object until it is assigned or loaded.
        /// </summary>
        public DeploymentEnvironment()
        {
            Deployments = new HashSet<Deployment>();
            Tags = new HashSet<DeploymentEnvironmentTag>();
            AccessRights = new HashSet<DeploymentEnvironmentAccessRight>();
        }

        public int DeploymentEnvironmentId { get; set; }

        [StringLength(100)]
        public string EnvironmentAccessKey { get; set; }

        public int AccountId { get; set; }
        public virtual Account Account { get; set; }

        #region Projects

        /// <summary>
        /// Plain int; a new environment gets 0, the same number as
        /// DeploymentEnvironmentProjectsMode.All.
        /// </summary>
        public int ProjectsMode { get; set; }
        /// <summary>
        /// Join rows to projects; each row pairs this environment's id with one project id.
        /// </summary>
        public virtual ICollection<DeploymentEnvironmentProject> Projects { get; set; }

        #endregion

        #region Deployments

        public virtual ICollection<Deployment> Deployments { get; set; }

        #endregion

        [StringLength(100)]
        public string Name { get; set; }
        public string Provider { get; set; }

        public virtual DeploymentEnvironmentSettings Settings { get; set; }

        public virtual ICollection<DeploymentEnvironmentTag> Tags { get; set; }

        public virtual ICollection<DeploymentEnvironmentAccessRight> AccessRights { get; set; }
        public bool IsDeleted { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
