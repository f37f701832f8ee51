/*
 * Models a cloud service project as an ordinary VsProject plus the GUIDs of its role projects,
 * which start as an empty list.
 */
using System;
using System.Collections.Generic;

namespace Landedex.BuildAgent.Models
{
    public class AzureCloudServiceProject : VsProject
    {
        public IEnumerable<Guid> RoleProjectGuids { get; set; }

        public AzureCloudServiceProject()
        {
            RoleProjectGuids = new List<Guid>();
        }
    }
}
