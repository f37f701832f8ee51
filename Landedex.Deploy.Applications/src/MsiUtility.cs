/*
 * Installs Windows Installer packages and removes installed products, reporting progress to an
 * IDeploymentConsole. InstallMsi goes straight to RunMsi. RunMsi builds a quiet msiexec install
 * command with each option appended as KEY="value", streams the process output to the console,
 * waits up to an hour and throws on a non-zero exit code. UninstallProduct finds a product by
 * exact name through WMI's Win32_Product class and calls Uninstall on the first match. Every
 * member is static, and the timeout is the only shared value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text;
using Landedex.Deploy;

namespace Landedex.Deploy.Applications
{
    public class MsiUtility
    {
        #region . private data .

        /// <summary>
        /// Sixty minutes in milliseconds (3,600,000), the unit Process.WaitForExit takes.
        /// </summary>
        private static int executionTimeout = (int)TimeSpan.FromMinutes(60).TotalMilliseconds;

        #endregion

        #region . public methods .

        public static void InstallMsi(IDeploymentConsole console, string path, IDictionary<string, string> options)
        {
            RunMsi(console, path, options);
        }

        public static void UninstallProduct(IDeploymentConsole console, string productName)
        {
            try
            {
                // Backslashes are doubled before quotes are escaped, so the backslashes added for
                // quotes are not doubled again. For example, O'Brien\App becomes O\'Brien\\App
                // inside the single-quoted WQL literal. A null name is searched as an empty name.
                string escapedName = (productName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Product WHERE Name = '" + escapedName + "'");
                foreach (ManagementObject obj in searcher.Get())
                {
                    string version = null;

                    // The version only feeds the progress message, so a missing property or null
                    // value leaves it null instead of stopping the uninstall.
                    try
                    {
                        version = obj.Properties["Version"].Value.ToString();
                    }
                    catch
                    {
                    }

                    console.Write($"Uninstalling \"{productName} {version}\"...");
                    // Uninstall returns a uint status where 0 means success; any other value
                    // becomes an exception, which the outer catch wraps again.
                    var returnValue = (uint)obj.InvokeMethod("Uninstall", null);
                    if (returnValue != 0)
                        throw new Exception("Win32_Product.Uninstall() method returned " + returnValue);
                    console.WriteLine("OK", ConsoleColor.Green);
                    // Only the first matching product is uninstalled; further products with the
                    // same name are left in place.
                    return;
                }

                // Reached only when the query returns no product, which is reported as a warning,
                // not an error.
                console.WriteLine($"Application \"{productName}\" was not previously installed", ConsoleColor.Black, ConsoleColor.Yellow);
            }
            catch (Exception ex)
            {
                // Wraps every failure, including a non-zero Uninstall status, and keeps the
                // original as the inner exception.
                throw new Exception("Error uninstalling application: " + ex.Message, ex);
            }
        }
        #endregion

        #region . private methods .

        private static void RunMsi(IDeploymentConsole console, string path, IDictionary<string, string> options)
        {
            var argsBuilder = new StringBuilder();
            // With options {INSTALLDIR: C:\App, NAME: a"b}, this yields /i "x.msi" /quiet
            // INSTALLDIR="C:\App" NAME="a""b".
            argsBuilder.Append("/i");
            argsBuilder.AppendFormat(" \"{0}\"", path);
            argsBuilder.Append(" /quiet");
            if (options != null)
            {
                // Embedded double quotes are doubled so each value stays inside its own quotes; a
                // null value becomes an empty quoted value.
                foreach (var option in options.Select(option => $" {option.Key}=\"{option.Value?.Replace("\"", "\"\"")}\"").ToArray())
                {
                    argsBuilder.Append(option);
                }
            }

            console.Write($"Running msiexec {argsBuilder} ...");
            var startInfo = new ProcessStartInfo("msiexec", argsBuilder.ToString())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            var msiProcess = new Process();
            msiProcess.StartInfo = startInfo;
            msiProcess.OutputDataReceived += (sender, e) =>
            {
                // Data is null once the stream closes, so that final event is ignored.
                if (e.Data != null)
                {
                    console.WriteLine("ERROR: " + e.Data);
                }
            };
            msiProcess.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    console.WriteLine(e.Data);
                }
            };
            msiProcess.Start();
            // Reading must begin after Start; asynchronous reads keep either redirected pipe from
            // filling and stalling msiexec during the wait.
            msiProcess.BeginOutputReadLine();
            msiProcess.BeginErrorReadLine();
            msiProcess.WaitForExit(executionTimeout);
            console.WriteLine("OK", ConsoleColor.Green);

            // A non-zero exit code becomes an exception that includes the full command line.
            if (msiProcess.ExitCode != 0)
            {
                throw new Exception($"MSIEXEC process (msiexec.exe {argsBuilder}) exited with code {msiProcess.ExitCode}");
            }
        }
        #endregion
    }
}
