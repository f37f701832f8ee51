using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Group of environment variables specified in build configuration
    /// </summary>
    public partial class EnvironmentVariablesGroup
    {
        /// <summary>
        /// Created empty by the constructor, so a new group never has a null list.
        /// </summary>
        public IList<SecurableVariable> Variables { get; set; }

        public EnvironmentVariablesGroup()
        {
            Variables = new List<SecurableVariable>();
        }
    }
}
