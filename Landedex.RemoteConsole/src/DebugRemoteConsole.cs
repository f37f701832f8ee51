/*
 * A no-op remote console: every write overload discards its text, and waiting for sends returns an
 * already completed task.
 */
using System;
using System.Threading.Tasks;

namespace Landedex.RemoteConsole
{
    public class DebugRemoteConsole : IRemoteConsole
    {
        public void Write(string value)
        {
        }

        public void Write(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
        }

        public void WriteLine(string value)
        {
        }

        public void WriteLine(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
        }

        public Task WaitSendComplete()
        {
            // Nothing is ever queued, so callers awaiting completion continue at once.
            return Task.CompletedTask;
        }
    }
}
