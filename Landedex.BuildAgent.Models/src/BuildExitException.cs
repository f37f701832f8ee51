/*
 * Exception that carries an exit code; the message-only constructor leaves ExitCode at 0 unless it
 * is set afterwards.
 */
using System;

namespace Landedex.BuildAgent.Models
{
    public class BuildExitException : Exception
    {
        public int ExitCode { get; set; }

        public BuildExitException(string message) : base(message)
        {
        }

        public BuildExitException(int exitCode, string message) : base(message)
        {
            ExitCode = exitCode;
        }
    }
}
