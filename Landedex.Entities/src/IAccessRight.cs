/*
 * Exposes, read-only, whether a role is allowed a named right.
 */
namespace Landedex.Entities
{
    public interface IAccessRight
    {
        int RoleId { get; }
        string RightName { get; }
        bool Allowed { get; }
    }
}
