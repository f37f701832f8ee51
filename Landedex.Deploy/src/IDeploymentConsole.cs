/*
 * Writes deployment text, optionally with foreground and background colours that default to null.
 */
using System;

namespace Landedex.Deploy
{
    public interface IDeploymentConsole
    {
        void Write(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null);
        void WriteLine(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null);
    }
}
