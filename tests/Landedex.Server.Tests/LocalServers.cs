using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Landedex.Server.Tests
{
    /// <summary>
    /// Free localhost ports, and the servers the tests start as processes on them.
    /// </summary>
    public static class LocalServers
    {
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Starts the server and waits, up to a minute, until it takes calls on the port.
        /// </summary>
        public static Process Start(string fileName, string arguments, int port)
        {
            var process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, RedirectStandardError = true });
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (var deadline = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(200))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return process;
                    }
                }
                catch (SocketException) when (DateTime.UtcNow < deadline && !process.HasExited)
                {
                }
            }
        }
    }
}
