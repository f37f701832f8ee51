/*
 * Pairs a Let's Encrypt challenge token with its response string.
 */
namespace Landedex.Models
{
    public class LetsEncryptChallenge
    {
        public string Token { get; set; }
        public string Response { get; set; }
    }
}
