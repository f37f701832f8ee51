/*
 * Full deployment environment record: owner account, provider, access key, settings, project
 * scope, security descriptor, tags, access rights and timestamps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class DeploymentEnvironmentModel
    {
        public int DeploymentEnvironmentId { get; set; }

        public int AccountId { get; set; }

        public string Name { get; set; }

        public string Provider { get; set; }

        public string EnvironmentAccessKey { get; set; }

        public DeploymentEnvironmentSettingsModel Settings { get; set; }

        // projects

        public int ProjectsMode { get; set; }

        /// <summary>
        /// Holds bare project ids, while Projects pairs each project with a name and an IsSelected
        /// flag; nothing here keeps the two lists in step.
        /// </summary>
        public List<int> SelectedProjects { get; set; }

        public List<DeploymentEnvironmentProjectModel> Projects { get; set; }

        public SecurityDescriptorModel SecurityDescriptor { get; set; }

        public string Tags { get; set; }

        public IList<AccessRightModel> AccessRights { get; set; }

        public DateTimeOffset Created { get; set; }

        /// <summary>
        /// Created is required, while Updated stays null until the record changes.
        /// </summary>
        public DateTimeOffset? Updated { get; set; }
    }
}
