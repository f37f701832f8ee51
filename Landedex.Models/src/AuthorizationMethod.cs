/*
 * String constants naming three authorization schemes: basic, token and oauth.
 */
namespace Landedex.Models
{
    public class AuthorizationMethod
    {
        public const string Basic = "basic";
        public const string Token = "token";
        public const string OAuth = "oauth";
    }
}
