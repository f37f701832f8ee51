/*
 * Holds an SSH key pair as a public key string and a private key string.
 */
namespace Landedex.Services
{
    public class SshKey
    {
        public string PublicKey { get; set; }
        public string PrivateKey { get; set; }
    }
}
