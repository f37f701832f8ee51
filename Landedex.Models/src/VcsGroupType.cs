/*
 * String constants for group kinds: user and organization, then account and project.
 */
namespace Landedex.Models
{
    public class VcsGroupType
    {
        public const string User = "user";
        public const string Organization = "organization";

        public const string Account = "account";
        public const string Project = "project";
    }
}
