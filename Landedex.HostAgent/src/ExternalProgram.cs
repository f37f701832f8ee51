using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.HostAgent
{
    /// <summary>
    /// Runs a host program (docker, powershell) to its end and returns what it printed.
    /// </summary>
    internal static class ExternalProgram
    {
        /// <summary>
        /// Throws with the program's error output when it exits with a non-zero code; cancelling
        /// kills it.
        /// </summary>
        public static async Task<string> Run(string fileName, string arguments, CancellationToken cancellationToken)
        {
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                process.Start();

                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Close();

                using (cancellationToken.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
                {
                    await Task.WhenAll(output, error);
                    process.WaitForExit();
                }

                cancellationToken.ThrowIfCancellationRequested();
                if (process.ExitCode != 0)
                {
                    throw new Exception(string.Format("{0} exited with code {1}: {2}", fileName, process.ExitCode, error.Result.Trim()));
                }

                return output.Result;
            }
        }
    }
}
