namespace Landedex
{
    /// <summary>
    /// Thrown when a build or its job cannot be set up from its stored configuration.
    /// </summary>
    public class BuildException : System.Exception
    {
        public BuildException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
