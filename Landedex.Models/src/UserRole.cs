/*
 * Defines three role names as string constants, each spelled as its own field name.
 */
namespace Landedex.Models
{
    public class UserRole
    {
        public const string Admin = "Admin";
        public const string User = "User";
        public const string Collaborator = "Collaborator";
    }
}
