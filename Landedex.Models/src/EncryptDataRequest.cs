/*
 * Request carrying a single plain-text value to be encrypted, with no validation attributes.
 */
namespace Landedex.Models
{
    public class EncryptDataRequest
    {
        public string PlainValue { get; set; }
    }
}
