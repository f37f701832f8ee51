using System;
using System.Threading.Tasks;

namespace Landedex.RemoteConsole
{
    /// <summary>
    /// Console output of a job; colours are optional and WaitSendComplete finishes once everything
    /// written before it has been sent.
    /// </summary>
    public interface IRemoteConsole
    {
        void Write(string value);

        void Write(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null);

        void WriteLine(string value);

        void WriteLine(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null);

        Task WaitSendComplete();
    }
}
