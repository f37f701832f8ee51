namespace Landedex.Models
{
    /// <summary>
    /// String that could be encrypted specified in build configuration
    /// </summary>
    public partial class SecurableValue : StringValue
    {
        /// <summary>
        /// Defaults to false, so Encode and Decode leave the value alone unless it is flagged.
        /// </summary>
        public bool IsEncrypted { get; set; }

        public SecurableValue() {}
    }
}
