using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Landedex.Agents.Tests
{
    /// <summary>
    /// The stand-in Landedex server (stubs/LandedexServer, built with this project) run as README
    /// runs it, on a free port, with its data folder, uploads and call log in a folder of this run.
    /// </summary>
    public class StandInServer : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "landedex-server-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly Process server;

        public StandInServer()
        {
            Directory.CreateDirectory(Path.Combine(Data, "jobs"));
            WriteData();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://localhost:" + port + "/";

            // <repo>/tests/Landedex.Agents.Tests/bin/<configuration>/net48/
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var dll = Path.Combine(bin.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", "LandedexServer", "bin", bin.Parent.Name, "net10.0", "LandedexServer.dll");
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port} --data \"{Data}\" --uploads \"{Uploads}\" --log \"{LogFile}\"") { UseShellExecute = false });
            WaitFor(() => { try { using (new TcpClient("localhost", port)) return true; } catch (SocketException) { return false; } }, "the stand-in server");
        }

        public string Data => Path.Combine(Root, "data");

        public string Uploads => Path.Combine(Root, "uploads");

        private string LogFile => Path.Combine(Root, "server.jsonl");

        /// <summary>
        /// Writes what the server is to find in its data folder when it starts (nothing here).
        /// </summary>
        protected virtual void WriteData()
        {
        }

        public static void WaitFor(Func<bool> condition, string what = "condition")
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// The calls the server received and pushed so far, one object each (a line still being
        /// written is left out).
        /// </summary>
        public JObject[] Log()
        {
            var lines = File.Exists(LogFile) ? File.ReadAllText(LogFile).Split('\n') : new string[1];
            return lines.Take(lines.Length - 1).Select(JObject.Parse).ToArray();
        }

        public virtual void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
