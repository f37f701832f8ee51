/*
 * Consumer key and public key for a Stash application link.
 */
namespace Landedex.Models
{
    public class StashApplicationLinkDetails
    {
        public string ConsumerKey { get; set; }
        public string PublicKey { get; set; }
    }
}
