using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Deployment settings
    /// </summary>
    public partial class DeploymentSettings
    {
        /// <summary>
        /// Provider name
        /// </summary>
        public string Provider { get; set; }

        /// <summary>
        /// Settings that are specific to the deploy provider
        /// </summary>
        public IList<SecurableVariable> ProviderSettings { get; set; }
    
        /// <summary>
        /// Deploy for certain branch
        /// </summary>
        public IList<StringValue> OnBranch { get; set; }

        /// <summary>
        /// Environment variables
        /// </summary>
        public IList<SecurableVariable> OnEnvironmentVariables { get; set; }

        /// <summary>
        /// All three lists start empty, so a new deployment has no provider settings and no branch
        /// or environment variable conditions.
        /// </summary>
        public DeploymentSettings()
        {
            ProviderSettings = new List<SecurableVariable>();
            OnBranch = new List<StringValue>();
            OnEnvironmentVariables = new List<SecurableVariable>();
        }
    }
}
