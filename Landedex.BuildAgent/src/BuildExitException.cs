/*
 * BuildException subtype that carries only a message, passed unchanged to the base constructor.
 */
namespace Landedex.BuildAgent
{
    public class BuildExitException : BuildException
    {
        public BuildExitException(string message)
            : base(message)
        {
        }
    }
}
