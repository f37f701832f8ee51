/*
 * Holds settable host agent identity values: an authorization token, an account id and a group
 * name.
 */
namespace Landedex.Services;

public interface IHostAgentSecurityContext
{
    string AuthorizationToken { get; set; }
    int AccountId { get; set; }
    string GroupName { get; set; }
}
