namespace Landedex.Models
{
    /// <summary>
    /// String value specified in build configuration
    /// </summary>
    public partial class StringValue
    {
        /// <summary>
        /// SecurableValue derives from this class and adds an IsEncrypted flag to this value.
        /// </summary>
        public string Value { get; set; }

        public StringValue() {}
    }
}
