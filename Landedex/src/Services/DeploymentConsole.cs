/*
 * Implements IDeploymentConsole by passing each Write and WriteLine call, with its optional
 * foreground and background colors, straight on to the IRemoteConsole it was built with. Text is
 * not buffered or changed here.
 */
using Landedex.Deploy;
using Landedex.Entities;
using Landedex.RemoteConsole;
using System;

namespace Landedex.Services
{
    public class DeploymentConsole : IDeploymentConsole
    {
        /// <summary>
        /// This console receives every call; null colors are forwarded as given.
        /// </summary>
        private IRemoteConsole _remoteConsole;

        public DeploymentConsole(IRemoteConsole remoteConsole)
        {
            _remoteConsole = remoteConsole;
        }

        public void Write(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
            _remoteConsole.Write(value, foregroundColor, backgroundColor);
        }

        public void WriteLine(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
            _remoteConsole.WriteLine(value, foregroundColor, backgroundColor);
        }
    }
}
