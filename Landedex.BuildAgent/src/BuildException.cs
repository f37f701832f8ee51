using System;

namespace Landedex.BuildAgent
{
    /// <summary>
    /// A build step failed with a message meant for the build console; the job ends as failed.
    /// </summary>
    public class BuildException : Exception
    {
        public BuildException(string message)
            : base(message)
        {
        }

        public BuildException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
