/*
 * String constants for project access rights; each value matches its constant's name.
 */
namespace Landedex.Models
{
    public class ProjectAccessRight
    {
        public const string View = "View";
        public const string RunBuild = "RunBuild";
        public const string Update = "Update";
        public const string Delete = "Delete";
    }
}
