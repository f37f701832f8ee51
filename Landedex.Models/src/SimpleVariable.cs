namespace Landedex.Models
{
    /// <summary>
    /// Simple variable specified in build configuration
    /// </summary>
    public partial class SimpleVariable
    {
        public string Name { get; set; }

        /// <summary>
        /// Plain string, unlike SecurableVariable, so it has no encryption flag.
        /// </summary>
        public string Value { get; set; }

        public SimpleVariable() {}
    }
}
