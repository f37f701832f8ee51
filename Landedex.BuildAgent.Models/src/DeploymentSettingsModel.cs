/*
 * Data-contract model for deployment settings, holding a list of simple environment variables.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Landedex.BuildAgent.Models
{
    [DataContract]
    public class DeploymentSettingsModel
    {
        /// <summary>
        /// Serialised under the camel-case name "environmentVariables".
        /// </summary>
        [DataMember(Name = "environmentVariables")]
        public IList<SimpleVariable> EnvironmentVariables { get; set; }

        public DeploymentSettingsModel()
        {
            // Starts empty, so the list is never null after construction.
            EnvironmentVariables = new List<SimpleVariable>();
        }
    }
}
