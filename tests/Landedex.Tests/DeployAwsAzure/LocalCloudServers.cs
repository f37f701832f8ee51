/*
 * Launches two local storage servers as child processes and waits until each accepts TCP
 * connections. It then publishes their base URLs in process-wide environment variables for the
 * provider code under test. Through CloudCollection, xUnit creates one instance that every test in
 * the "cloud" collection shares, and disposes it after the last one, which kills the servers.
 * RecordingConsole gathers everything written to an IDeploymentConsole into one string for
 * assertions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Deploy;
using Xunit;

namespace Landedex.Tests.DeployAwsAzure
{
    /// <summary>
    /// Starts moto (S3) and Azurite (blob) on free local ports for the cloud provider tests and points
    /// the providers at them through their endpoint environment variables.
    /// </summary>
    public sealed class LocalCloudServers : IDisposable
    {
        /// <summary>
        /// Credentials that tests hand to the blob provider for the local server; nothing in this
        /// class reads them.
        /// </summary>
        public const string AzuriteAccount = "devstoreaccount1";
        public const string AzuriteKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        /// <summary>
        /// Each process is added before its readiness wait, so Dispose can kill it even when Start
        /// gives up on it.
        /// </summary>
        private readonly List<Process> processes = new List<Process>();

        public string S3Url { get; }
        public string BlobUrl { get; }

        public LocalCloudServers()
        {
            // Ports are chosen first so the command lines and the URLs below can embed them.
            int motoPort = FreePort(), azuritePort = FreePort();
            // Start blocks until the server accepts a connection or throws, so the second server
            // is launched only once the first is up.
            Start("moto_server", $"-H 127.0.0.1 -p {motoPort}", motoPort);
            Start("azurite-blob", $"--blobHost 127.0.0.1 --blobPort {azuritePort} --inMemoryPersistence --silent --disableTelemetry", azuritePort);
            S3Url = $"http://127.0.0.1:{motoPort}";
            BlobUrl = $"http://127.0.0.1:{azuritePort}/{{0}}";
            // These variables are process-wide and Dispose does not reset them, so every later
            // test in the process sees these endpoints.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", S3Url);
            Environment.SetEnvironmentVariable("LANDEDEX_AZURE_BLOB_ENDPOINT", BlobUrl);
        }

        /// <summary>
        /// Binding to port 0 makes the OS assign a free loopback port; the listener is stopped
        /// right away so the server process can bind that port.
        /// </summary>
        public static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        private void Start(string command, string arguments, int port)
        {
            // Output and error are redirected and read asynchronously below with no handlers
            // attached, so the lines are drained and discarded.
            var process = Process.Start(new ProcessStartInfo(command, arguments) { RedirectStandardOutput = true, RedirectStandardError = true });
            processes.Add(process);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Polls every 200 ms for up to 60 seconds; a successful connect means the server is
            // listening, and the client is closed at once.
            for (var deadline = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(200))
            {
                // The filtered clause retries only while time remains and the process is alive, so
                // a server that exits is reported at once rather than after the full minute.
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) when (DateTime.UtcNow < deadline && !process.HasExited) { }
                catch (SocketException)
                {
                    // A throw from the constructor leaves xUnit no instance to dispose, so the
                    // servers already started are killed here.
                    Dispose();
                    throw new InvalidOperationException($"{command} did not start on port {port}.");
                }
            }
        }

        public void Dispose()
        {
            foreach (var process in processes)
            {
                // Kills each process together with its descendants, then waits for it, so no
                // server outlives Dispose.
                process.Kill(true);
                process.WaitForExit();
            }
        }
    }

    /// <summary>
    /// Tests marked [Collection("cloud")] share one LocalCloudServers, created before the first
    /// such test and disposed after the last.
    /// </summary>
    [CollectionDefinition("cloud")]
    public class CloudCollection : ICollectionFixture<LocalCloudServers>
    {
    }

    /// <summary>
    /// Colours are ignored: Write appends the text and WriteLine appends it with "\n", so
    /// assertions see plain text.
    /// </summary>
    public class RecordingConsole : IDeploymentConsole
    {
        public string Text = "";

        public void Write(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
            Text += value;
        }

        public void WriteLine(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
            Text += value + "\n";
        }
    }
}
