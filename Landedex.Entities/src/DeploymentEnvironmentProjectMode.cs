/*
 * Integer codes for DeploymentEnvironment.ProjectsMode: there are three values, 0, 1 and 2, and
 * every other constant is an alias of one of them.
 */
namespace Landedex.Entities
{
    public class DeploymentEnvironmentProjectsMode
    {
        public const int All = 0;
        public const int Only = 1;
        public const int Except = 2;
        public const int AllProjects = All;
        public const int SelectedProjects = Only;
        public const int Include = Only;
        public const int ExcludeProjects = Except;
        public const int Exclude = Except;
    }
}
