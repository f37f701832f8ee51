/*
 * Base description of one application to deploy. Every setting is a string, including Deploy_Order
 * and Check_Version; Artifact and the free-form Settings dictionary sit alongside the name, path
 * and group.
 */
using System.Collections.Generic;

namespace Landedex.Deploy.Applications
{
    public abstract class DeployableApplication
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public string Group { get; set; }

        public string Check_Version { get; set; }

        public string Deploy_Order { get; set; }

        public DeployableArtifact Artifact { get; set; }

        public IDictionary<string, string> Settings { get; set; }
    }
}
