/*
 * Named string constants for integration authentication methods: credentials, token, oauth,
 * oauth20 and app.
 */
namespace Landedex.Models
{
    public class IntegrationAuthMethod
    {
        public const string Credentials = "credentials";
        public const string Token = "token";
        public const string OAuth = "oauth";
        public const string OAuth20 = "oauth20";
        public const string App = "app";
    }
}
