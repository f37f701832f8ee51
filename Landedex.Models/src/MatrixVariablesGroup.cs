using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Group of matrix variables specified in build configuration
    /// </summary>
    public partial class MatrixVariablesGroup
    {
        /// <summary>
        /// Created empty by the constructor, so a new group never has a null list.
        /// </summary>
        public IList<SecurableVariable> Variables { get; set; }

        public MatrixVariablesGroup()
        {
            Variables = new List<SecurableVariable>();
        }
    }
}
