/*
 * Role names as display strings, such as "System Administrator" with its space.
 */
namespace Landedex.Models
{
    public class SystemRole
    {
        public const string SystemAdministrator = "System Administrator";

        public const string Administrator = "Administrator";

        public const string User = "User";
    }
}
