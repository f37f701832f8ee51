using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Landedex
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// Kills the process and every process it started, children first.
        /// </summary>
        public static void KillTree(this Process process)
        {
            // .NET Core 3.0 and later kill a whole tree themselves.
            var killTree = typeof(Process).GetMethod("Kill", new[] { typeof(bool) });
            if (killTree != null)
            {
                killTree.Invoke(process, new object[] { true });
                return;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Run("taskkill", "/T /F /PID " + process.Id);
                return;
            }

            foreach (var childId in GetChildProcessIds(process.Id))
            {
                try
                {
                    using (var child = Process.GetProcessById(childId))
                    {
                        child.KillTree();
                    }
                }
                catch (ArgumentException)
                {
                    // already exited
                }
            }

            if (!process.HasExited)
            {
                process.Kill();
            }
        }

        private static IEnumerable<int> GetChildProcessIds(int processId)
        {
            var ids = new List<int>();
            foreach (var line in Run("pgrep", "-P " + processId).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(line.Trim(), out int id))
                {
                    ids.Add(id);
                }
            }
            return ids;
        }

        private static string Run(string fileName, string arguments)
        {
            using (var p = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true }))
            {
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }
}
