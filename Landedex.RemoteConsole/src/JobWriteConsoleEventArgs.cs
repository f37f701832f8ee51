/*
 * Carries a string JobId with a list of JobWriteConsoleCommand entries.
 */
using System.Collections.Generic;

namespace Landedex.RemoteConsole
{
    public class JobWriteConsoleEventArgs
    {
        public string JobId { get; set; }

        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        public IList<JobWriteConsoleCommand> Commands { get; set; }
    }
}
