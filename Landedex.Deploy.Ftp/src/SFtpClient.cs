/*
 * Implements IFtpClient over SSH.NET's SftpClient. The constructor strips any scheme from the
 * address and connects at once, and the session in the ftp field then serves every later call
 * until Dispose disconnects it. Connecting tries password authentication first; when the server
 * rejects it with a message naming keyboard-interactive, it retries with that method and answers
 * password prompts with the stored password. Paths are normalised to forward slashes with no outer
 * slashes, and uploads create missing directory levels, recurse into subfolders, then send files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Landedex.Deploy.Ftp
{
    public class SFtpClient : IFtpClient
    {
        private string serverAddress;
        private string username;
        private string password;

        private IDeploymentConsole console;
        private SftpClient ftp;

        public string ServerUri
        {
            get { return "sftp://" + serverAddress; }
        }

        /// <summary>
        /// Connection failures surface from the constructor as an Exception whose message starts
        /// "Cannot connect SFTP server".
        /// </summary>
        public SFtpClient(IDeploymentConsole console, string serverAddress, string username, string password)
        {
            this.console = console;
            this.serverAddress = SanitizeServerAddress(serverAddress);
            this.username = username;
            this.password = password;

            Connect();
        }

        private static string SanitizeServerAddress(string serverAddress)
        {
            var prefix = "://";
            var schemeDelimiterIndex = serverAddress.IndexOf(prefix, StringComparison.InvariantCultureIgnoreCase);
            if (schemeDelimiterIndex != -1)
            {
                return serverAddress.Substring(schemeDelimiterIndex + prefix.Length);
            }
            else
            {
                return serverAddress;
            }
        }

        private void Connect()
        {
            var host = serverAddress;
            var port = 22;

            // The last colon splits off the port, so "host:2222" gives host "host" and port 2222,
            // and no colon leaves port 22. A non-numeric suffix makes int.Parse throw
            // FormatException before any connection attempt.
            var parts = serverAddress.LastIndexOf(':');
            if (parts != -1)
            {
                host = serverAddress.Substring(0, parts);
                port = int.Parse(serverAddress.Substring(parts + 1));
            }

            ftp = new SftpClient(host, port, username, password);

            try
            {
                ftp.Connect();
            }
            catch (Exception x)
            {
                if (x is SshAuthenticationException)
                {
                    // The fallback runs only for an authentication failure whose message mentions
                    // keyboard-interactive, and a new SftpClient replaces the failed one.
                    if (x.Message.IndexOf("keyboard-interactive", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        var kib = new KeyboardInteractiveAuthenticationMethod(username);
                        kib.AuthenticationPrompt += HandleKeyEvent;

                        var connectionInfo = new Renci.SshNet.ConnectionInfo(host, port, username, kib);
                        ftp = new SftpClient(connectionInfo);

                        try
                        {
                            ftp.Connect();
                        }
                        catch (Exception x2)
                        {
                            throw new Exception("Cannot connect SFTP server: " + x2.Message, x2);
                        }

                        return;
                    }
                }

                throw new Exception("Cannot connect SFTP server: " + x.Message, x);
            }
        }

        /// <summary>
        /// Answers every prompt whose text contains "Password:", ignoring case, with the stored
        /// password; other prompts get no response.
        /// </summary>
        private void HandleKeyEvent(object sender, AuthenticationPromptEventArgs e)
        {
            foreach (var prompt in e.Prompts)
            {
                if (prompt.Request.IndexOf("Password:", StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    prompt.Response = password;
                }
            }
        }

        public async Task<bool> DirectoryExists(string path)
        {
            // Task.Delay(0) completes at once, so the SSH.NET call below runs synchronously on the
            // caller's thread.
            await Task.Delay(0);
            return ftp.Exists(path);
        }

        public async Task CreateDirectory(string path, CancellationToken cancellationToken)
        {
            await Task.Delay(0);
            CreateDirectoryRecursive(path, cancellationToken);
        }

        public async Task UploadFile(Stream sourceStream, string remotePath, CancellationToken cancellationToken)
        {          
            await Task.Delay(0);
            console.Write($"Uploading \"{remotePath}\"...");

            // "\\site\\a.txt" and "/site/a.txt" both become "site/a.txt".
            var canonicalRemotePath = GetCanonicalRemotePath(remotePath);
            ftp.UploadFile(sourceStream, canonicalRemotePath);

            console.WriteLine("OK", ConsoleColor.Green);
        }

        public async Task UploadDirectory(string localDirectoryPath, string remotePath, CancellationToken cancellationToken)
        {
            await UploadDirectoryRecursive(localDirectoryPath, remotePath, cancellationToken);
        }

        /// <summary>
        /// Same order as the FTP client: the folder first, then subfolders, then files, with each
        /// file stream opened and closed around its own upload.
        /// </summary>
        private async Task UploadDirectoryRecursive(string localPath, string remotePath, CancellationToken cancellationToken)
        {
            await CreateDirectory(remotePath, cancellationToken);

            var parentDir = new DirectoryInfo(localPath);
            foreach (var childDir in parentDir.GetDirectories())
            {
                cancellationToken.ThrowIfCancellationRequested();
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

        /// <summary>
        /// "/site/img/" becomes "site/img", and Exists is checked on "site" and then "site/img",
        /// with a directory created for each missing level. An empty or root-only path returns
        /// without output.
        /// </summary>
        private void CreateDirectoryRecursive(string remotePath, CancellationToken cancellationToken)
        {
            var canonicalRemotePath = GetCanonicalRemotePath(remotePath);
            if (canonicalRemotePath == "")
            {
                return;
            }

            console.Write($"Creating remote directory \"{canonicalRemotePath}\"...");

            var parts = canonicalRemotePath.Split('/');
            for (var i = 1; i <= parts.Length; ++i)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var path = String.Join("/", parts, 0, i);
                if (!ftp.Exists(path))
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

            return remotePath.Replace('\\', '/').Trim('/');
        }

        /// <summary>
        /// Disconnects only an open session; a failed disconnect is traced as a warning instead of
        /// being thrown, so disposal does not raise.
        /// </summary>
        public void Dispose()
        {
            if (ftp.IsConnected)
            {
                try
                {
                    ftp.Disconnect();
                }
                catch (Exception x)
                {
                    Trace.TraceWarning("Error disconnect from SFTP server {0}: {1}", serverAddress, x.Message); 
                }
            }
        }
    }
}
