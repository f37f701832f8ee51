namespace Landedex.Utilities
{
    using System.Diagnostics;

    /// <summary>
    /// Utility for executing shell (cmd.exe) commands.
    /// </summary>
    public static class ShellUtility
    {
        /// <summary>
        /// Execute a command using cmd.exe.
        /// </summary>
        /// <param name="commandText">The command argument(s) to pass to cmd.exe (including any switches).</param>
        /// <returns>The process exit code.</returns>
        public static int ExecuteCommand(string commandText)
        {
            // /C makes cmd exit after running the command. The text is passed as-is, so quoting is
            // up to the caller. This blocks until the process ends.
            var shProcess = Process.Start("cmd.exe", "/C " + commandText);
            shProcess.WaitForExit();
            return shProcess.ExitCode;
        }
    }
}
