using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    /// <summary>
    /// Securable variable specified in build configuration
    /// </summary>
    public partial class SecurableVariable
    {
        [Required]
        public string Name { get; set; }

        /// <summary>
        /// Required checks only that the SecurableValue is present, not its inner string.
        /// </summary>
        [Required]
        public SecurableValue Value { get; set; }

        public SecurableVariable() {}
    }
}
