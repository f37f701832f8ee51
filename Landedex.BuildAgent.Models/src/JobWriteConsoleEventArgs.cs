/*
 * Event payload that carries a batch of console write commands for one job.
 */
using System.Collections.Generic;

namespace Landedex.BuildAgent.Models
{
    public class JobWriteConsoleEventArgs
    {
        public string JobId { get; set; }
        public IList<JobWriteConsoleCommand> Commands { get; set; }
    }
}
