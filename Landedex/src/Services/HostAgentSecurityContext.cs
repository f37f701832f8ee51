/*
 * Holds an authorization token, account id and group name as settable properties.
 */
namespace Landedex.Services
{
    public class HostAgentSecurityContext : IHostAgentSecurityContext
    {
        public string AuthorizationToken { get; set; }

        public int AccountId { get; set; }

        public string GroupName { get; set; }
    }
}
