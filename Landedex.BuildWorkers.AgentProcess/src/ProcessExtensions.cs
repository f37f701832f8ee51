using System.Diagnostics;

namespace Landedex
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// Ends the process and every process it started.
        /// </summary>
        public static void KillTree(this Process process)
        {
            process.Kill(true);
        }
    }
}
