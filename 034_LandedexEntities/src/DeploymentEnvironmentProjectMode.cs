namespace Landedex.Entities
{
    /// <summary>
    /// Int values for DeploymentEnvironment.ProjectsMode; All is 0, the int default.
    /// </summary>
    public class DeploymentEnvironmentProjectMode
    {
        public const int All = 0;
        public const int Only = 1;
        public const int Except = 2;
    }
}
