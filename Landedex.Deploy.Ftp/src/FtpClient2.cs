/*
 * Wraps a System.Net.FtpClient connection for deployment uploads. The constructor stores the
 * settings and connects at once, so every later call reuses that one open client. Directory
 * creation walks each prefix of a normalized path and creates the missing levels. Directory upload
 * recurses depth-first: it creates each remote folder, then its subfolders, then uploads its files
 * through UploadFile. Progress and, in debug mode, library trace output go to the deployment
 * console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using NFtpClient = System.Net.FtpClient.FtpClient;

namespace Landedex.Deploy.Ftp
{
    public class FtpClient2 : IFtpClient
    {
        private string serverAddress;
        private string username;
        private string password;
        private bool passiveMode;
        private bool enableSsl;
        private bool debugMode;

        private IDeploymentConsole console;
        private NFtpClient ftp;

        public string ServerUri
        {
            get { return (enableSsl ? "ftps://" : "ftp://") + serverAddress; }
        }

        public FtpClient2(IDeploymentConsole console, string serverAddress, string username, string password, bool passiveMode, bool enableSsl, bool debugMode)
        {
            this.console = console;
            this.serverAddress = serverAddress;
            this.username = username;
            this.password = password;
            this.passiveMode = passiveMode;
            this.enableSsl = enableSsl;
            this.debugMode = debugMode;

            // Connecting here means a failed connection makes the constructor throw, so no
            // half-built client is returned.
            Connect();
        }

        private void Connect()
        {
            ftp = new NFtpClient();

            ftp.EnableThreadSafeDataConnections = false;
            ftp.Host = serverAddress;
            ftp.Credentials = new NetworkCredential(username, password);
            // Passive mode maps to AutoPassive; otherwise the server connects back through an
            // active PORT data connection.
            ftp.DataConnectionType = passiveMode ? System.Net.FtpClient.FtpDataConnectionType.AutoPassive : System.Net.FtpClient.FtpDataConnectionType.PORT;

            if (enableSsl)
            {
                // Explicit mode starts on the plain control connection and upgrades it to TLS.
                ftp.EncryptionMode = System.Net.FtpClient.FtpEncryptionMode.Explicit;
                ftp.ValidateCertificate += OnValidateCertificate;
            }

            if (debugMode)
            {
                // FtpTrace is static, so the listener is process-wide, and each debug-mode
                // instance adds another one.
                System.Net.FtpClient.FtpTrace.AddListener(new RemoteConsoleTraceListener(console));
            }

            try
            {
                ftp.Connect();
            }
            catch (Exception x)
            {
                // The original exception is kept as the inner exception.
                throw new Exception("Error connecting FTP server: " + x.Message, x);
            }
        }

        private void OnValidateCertificate(NFtpClient control, System.Net.FtpClient.FtpSslValidationEventArgs e)
        {
            // A certificate is accepted only with no SSL policy errors, so any chain or host-name
            // mismatch fails the handshake.
            e.Accept = e.PolicyErrors == SslPolicyErrors.None;
        }

        public async Task<bool> DirectoryExists(string path)
        {
            // Task.Delay(0) is already complete, so the rest of the method runs synchronously on
            // the caller's thread.
            await Task.Delay(0);
            return ftp.DirectoryExists(path);
        }

        public async Task CreateDirectory(string path, CancellationToken cancellationToken)
        {
            await Task.Delay(0);
            CreateDirectoryRecursive(path, cancellationToken);
        }

        public async Task UploadFile(Stream sourceStream, string remotePath, CancellationToken cancellationToken)
        {
            console.Write($"Uploading \"{remotePath}\"...");
            var canonicalRemotePath = GetCanonicalRemotePath(remotePath);

            using (var ostream = ftp.OpenWrite(canonicalRemotePath))
            {
                try
                {
                    // The copy uses an 81920-byte buffer and stops when cancellation is requested.
                    // The finally block closes the remote stream even when the copy throws.
                    await sourceStream.CopyToAsync(ostream, 81920, cancellationToken);
                }
                finally
                {
                    ostream.Close();
                }
            }

            // This is reached only after a successful copy, so on failure the progress line is
            // left without a result.
            console.WriteLine("OK", ConsoleColor.Green);
        }

        public async Task UploadDirectory(string localDirectoryPath, string remotePath, CancellationToken cancellationToken)
        {
            await UploadDirectoryRecursive(localDirectoryPath, remotePath, cancellationToken);
        }

        private async Task UploadDirectoryRecursive(string localPath, string remotePath, CancellationToken cancellationToken)
        {
            // The remote folder is created first, so its children always have a parent to go into.
            await CreateDirectory(remotePath, cancellationToken);

            var parentDir = new DirectoryInfo(localPath);
            foreach (var childDir in parentDir.GetDirectories())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Root "" avoids a leading slash, e.g. child "css" gives "css" under root but
                // "site/css" under "site".
                var remoteChildDir = remotePath == "" ? childDir.Name : remotePath + "/" + childDir.Name;
                await UploadDirectoryRecursive(childDir.FullName, remoteChildDir, cancellationToken);
            }

            foreach (var file in parentDir.GetFiles())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var remoteFile = remotePath == "" ? file.Name : remotePath + "/" + file.Name;
                using (var stream = File.OpenRead(file.FullName))
                {
                    await UploadFile(stream, remoteFile, cancellationToken);
                }
            }
        }

        private void CreateDirectoryRecursive(string remotePath, CancellationToken cancellationToken)
        {
            var canonicalRemotePath = GetCanonicalRemotePath(remotePath);
            // An empty canonical path means the current remote directory, so nothing is created or
            // printed.
            if (canonicalRemotePath == "")
            {
                return;
            }

            console.Write($"Creating remote directory \"{canonicalRemotePath}\"...");

            // For "a/b/c" the loop checks "a", "a/b" and "a/b/c" in turn, creating each one that
            // is missing. These paths have no leading slash, so they resolve against the server's
            // current directory.
            var parts = canonicalRemotePath.Split('/');
            for (var i = 1; i <= parts.Length; ++i)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var path = String.Join("/", parts, 0, i);
                if (!ftp.DirectoryExists(path))
                {
                    ftp.CreateDirectory(path);
                }
            }

            console.WriteLine("OK", ConsoleColor.Green);
        }

        private string GetCanonicalRemotePath(string remotePath)
        {
            if (string.IsNullOrEmpty(remotePath))
            {
                return "";
            }

            // For example, "\site\img\" becomes "site/img". Inner doubled slashes are not
            // collapsed.
            return remotePath.Replace('\\', '/').Trim('/');
        }

        public void Dispose()
        {
            // Disconnect failures are logged as trace warnings rather than thrown, so disposal
            // continues.
            if (ftp.IsConnected)
            {
                try
                {
                    ftp.Disconnect();
                }
                catch (Exception x)
                {
                    Trace.TraceWarning("Error disconnect from FTP server {0}: {1}", serverAddress, x.Message); 
                }
            }
        }

        /// <summary>
        /// Forwards library trace text to the deployment console in dark gray.
        /// </summary>
        public class RemoteConsoleTraceListener : TraceListener
        {
            private IDeploymentConsole console;

            public RemoteConsoleTraceListener(IDeploymentConsole console)
            {
                this.console = console;
            }

            public override void Write(string message)
            {
                console.Write(message, ConsoleColor.DarkGray);
            }

            public override void WriteLine(string message)
            {
                console.WriteLine(message, ConsoleColor.DarkGray);
            }
        }
    }
}
