/*
 * Describes one deployment: a provider string, its settings as securable name/value pairs, and
 * conditions on branches and on environment variables. The constructor starts all three lists
 * empty, so none is null after construction.
 */
using System.Collections.Generic;

namespace Landedex.BuildAgent.Models
{
    public class DeploymentSettings
    {
        public string Provider { get; set; }

        public IList<SecurableVariable> ProviderSettings { get; set; }

        public IList<StringValue> OnBranch { get; set; }

        public IList<SecurableVariable> OnEnvironmentVariables { get; set; }

        public DeploymentSettings()
        {
            ProviderSettings = new List<SecurableVariable>();
            OnBranch = new List<StringValue>();
            OnEnvironmentVariables = new List<SecurableVariable>();
        }
    }
}
