/*
 * Implements IFtpClient over FtpWebRequest. Each operation builds a fresh request through
 * CreateFtpRequest, which joins ServerUri with the trimmed path and applies the stored
 * credentials, passive and SSL settings. Directory listings are parsed from Unix-style LIST output
 * into FtpFileItem objects, and the existence checks are built on those listings, where a 550
 * "file unavailable" reply means absence. Uploads first create every missing directory level, then
 * recurse into subfolders before sending files, while deletes walk the tree depth first so each
 * directory is empty before it is removed. Failed upload, DELE and RMD replies are written to
 * Trace and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Deploy.Ftp
{
    public class FtpClient : IFtpClient
    {
        /// <summary>
        /// Applied to the service point's ConnectionLimit in CreateFtpRequest, so at most this many
        /// connections to the server are open through that service point at once.
        /// </summary>
        private const int FtpConnectionLimit = 4;

        /// <summary>
        /// Receives the "Creating..." and "Uploading..." progress text, followed by a green OK once
        /// each step completes.
        /// </summary>
        private IDeploymentConsole console;

        public string ServerUri { get; protected set; }

        public string Username { get; protected set; }

        public string Password { get; protected set; }

        public bool PassiveMode { get; protected set; }

        public bool EnableSsl { get; protected set; }

        /// <summary>
        /// Null username and password leave request credentials unset, and active mode without SSL
        /// is used.
        /// </summary>
        public FtpClient(IDeploymentConsole console, string serverAddress) : this(console, serverAddress, null, null, false, false)
        {
        }

        public FtpClient(IDeploymentConsole console, string serverAddress, string username, string password, bool passiveMode, bool enableSsl)
        {
            this.console = console;
            ServerUri = "ftp://" + serverAddress;
            Username = username;
            Password = password;
            PassiveMode = passiveMode;
            EnableSsl = enableSsl;
        }

        /// <summary>
        /// Returns the parsed entries of remotePath, or null when the server answers 550, so
        /// callers can tell a missing directory (null) from an empty one (empty list).
        /// </summary>
        public async Task<IEnumerable<FtpFileItem>> ListDirectory(string remotePath)
        {
            var request = CreateFtpRequest(remotePath);
            request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;

            try
            {
                var response = (FtpWebResponse)await request.GetResponseAsync();
                return ParseListDirectoryResponse(response);
            }
            catch (WebException x)
            {
                var errorResponse = x.Response as FtpWebResponse;
                // Only a 550 reply counts as absence; any other failure, including one with no FTP
                // response attached, is rethrown.
                if (errorResponse != null && errorResponse.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    // file not found
                    return null;
                }
                throw;
            }
        }

        /// <summary>
        /// Also true for an existing empty directory, because only a 550 reply makes the listing
        /// null.
        /// </summary>
        public async Task<bool> DirectoryExists(string path)
        {
            return await ListDirectory(path) != null;
        }

        /// <summary>
        /// Creates each missing level of a slash-separated path with one MKD per level; a null or
        /// empty path does nothing and prints nothing.
        /// </summary>
        public async Task CreateDirectory(string remotePath, CancellationToken cancellationToken)
        {
            if (String.IsNullOrEmpty(remotePath))
            {
                return;
            }

            console.Write($"Creating remote directory \"{remotePath}\"...");

            // For "site/img/icons" the loop checks "site", then "site/img", then "site/img/icons",
            // so a parent always exists before its child is made. A leading slash gives an empty
            // first part, so the first check lists the server root.
            var parts = remotePath.Split('/');
            for (var i = 1; i <= parts.Length; ++i)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var path = String.Join("/", parts, 0, i);
                if (!await DirectoryExists(path))
                {
                    var request = CreateFtpRequest(path);
                    request.Method = WebRequestMethods.Ftp.MakeDirectory;

                    try
                    {
                        var response = (FtpWebResponse)await request.GetResponseAsync();
                        response.Close();
                    }
                    catch (WebException x)
                    {
                        // A 550 reply to MKD is taken to mean the level already exists, and the
                        // loop moves on; other statuses propagate.
                        if (((FtpWebResponse)x.Response).StatusCode != FtpStatusCode.ActionNotTakenFileUnavailable)
                        {
                            throw;
                        }

                        // directory is already exists
                    }
                }
            }

            console.WriteLine("OK", ConsoleColor.Green);
        }

        /// <summary>
        /// Looks for remotePath among the entries of its parent's listing, so it matches
        /// directories as well as files. "site/index.html" lists "site" and compares "site/" plus
        /// each name, while "index.html" lists the root and compares bare names. A missing parent
        /// gives false.
        /// </summary>
        public async Task<bool> FileExists(string remotePath)
        {
            var parentPath = "";
            var index = remotePath.LastIndexOf("/");
            if (index != -1)
            {
                parentPath = remotePath.Substring(0, index);
            }

            var parentFiles = await ListDirectory(parentPath);
            return parentFiles != null && parentFiles.Any(f => remotePath == (parentPath == "" ? f.FileName : parentPath + "/" + f.FileName));
        }

        public Task UploadDirectory(string localPath, string remotePath, CancellationToken cancellationToken)
        {
            return UploadDirectoryRecursive(localPath, remotePath, cancellationToken);
        }

        /// <summary>
        /// Creates the remote folder, recurses into every local subfolder, then uploads this
        /// folder's files, so each file's remote directory exists before the file is sent. An empty
        /// remotePath maps children to top-level names.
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
                await UploadFile(file.FullName, remoteFile, cancellationToken);
            }
        }

        /// <summary>
        /// The local file stays open only for the length of the stream upload.
        /// </summary>
        public async Task UploadFile(string localPath, string remotePath, CancellationToken cancellationToken)
        {
            using (var stream = File.OpenRead(localPath))
            {
                await UploadFile(stream, remotePath, cancellationToken);
            }
        }

        public async Task UploadFile(Stream sourceStream, string remotePath, CancellationToken cancellationToken)
        {
            console.Write($"Uploading \"{remotePath}\"...");
            var request = CreateFtpRequest(remotePath);
            request.Method = WebRequestMethods.Ftp.UploadFile;

            // The data is written and the request stream closed before the response is requested;
            // the server's transfer result only arrives through GetResponseAsync below.
            using (var requestStream = await request.GetRequestStreamAsync())
            {
                // Copies in 81920-byte chunks and checks the token between reads.
                await sourceStream.CopyToAsync(requestStream, 81920, cancellationToken: cancellationToken);
            }

            try
            {
                var response = (FtpWebResponse)await request.GetResponseAsync();
                response.Close();
            }
            catch (Exception x)
            {
                Trace.TraceError("Error uploading file {0}: {1}", remotePath, x.Message);
                throw;
            }

            console.WriteLine("OK", ConsoleColor.Green);
        }

        /// <summary>
        /// Returns quietly when remotePath is not listed in its parent; otherwise the whole tree
        /// under it is removed.
        /// </summary>
        public async Task DeleteDirectory(string remotePath, CancellationToken cancellationToken)
        {
            if (!await FileExists(remotePath))
            {
                return;
            }

            await DeleteDirectoryRecursive(remotePath, cancellationToken);
        }

        /// <summary>
        /// Unlike ListDirectory, a 550 reply to this listing is thrown rather than turned into
        /// null. Files and subdirectories are removed first, depth first, so the directory is empty
        /// when its own RMD is sent last.
        /// </summary>
        private async Task DeleteDirectoryRecursive(string remotePath, CancellationToken cancellationToken)
        {
            var request = CreateFtpRequest(remotePath);
            request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
            var response = (FtpWebResponse)await request.GetResponseAsync();

            var items = ParseListDirectoryResponse(response);

            foreach (var item in items)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Child paths are joined with a plain slash, so "old" and "css" give "old/css".
                var itemPath = remotePath + "/" + item.FileName;
                if (item.IsDirectory)
                {
                    await DeleteDirectoryRecursive(itemPath, cancellationToken);
                }
                else
                {
                    await DeleteFile(itemPath);
                }
            }

            await DeleteDirectoryInternal(remotePath);
        }

        /// <summary>
        /// Sends RMD for one directory that must already be empty; a failure is traced with the
        /// path and rethrown unchanged.
        /// </summary>
        private async Task DeleteDirectoryInternal(string remotePath)
        {
            Trace.TraceInformation("RMD: {0}", remotePath);
            var request = CreateFtpRequest(remotePath);
            request.Method = WebRequestMethods.Ftp.RemoveDirectory;

            try
            {
                var response = (FtpWebResponse)await request.GetResponseAsync();
                response.Close();
            }
            catch (Exception x)
            {
                Trace.TraceError("Error deleting directory {0}: {1}", remotePath, x.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends DELE for one file; a failure is traced with the path and rethrown unchanged.
        /// </summary>
        public async Task DeleteFile(string remotePath)
        {
            Trace.TraceInformation("DELE: {0}", remotePath);
            var request = CreateFtpRequest(remotePath);

            request.Method = WebRequestMethods.Ftp.DeleteFile;

            try
            {
                var response = (FtpWebResponse)await request.GetResponseAsync();
                response.Close();
            }
            catch (Exception x)
            {
                Trace.TraceError("Error deleting file {0}: {1} ", remotePath, x.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads the whole LIST reply and keeps only the lines that match the pattern; lines that
        /// don't match are skipped without error. Closes the response once the stream has been
        /// read.
        /// </summary>
        private List<FtpFileItem> ParseListDirectoryResponse(FtpWebResponse response)
        {
            var items = new List<FtpFileItem>();
            using (var stream = response.GetResponseStream())
            {
                var content = new StreamReader(stream).ReadToEnd();
                // Groups: 1 the type flag, 2 the permission triplet (captured three times), 3 the
                // size, 4 month, day and optional year, 5 the optional time, 6 the name. Multiline
                // applies ^ and $ to each line. "drwxr-xr-x 2 user group 4096 Jan 12 10:30 images"
                // gives a directory with rwx, r-x, r-x, size 4096, date "Jan 12 ", time "10:30"
                // and name "images". When a year replaces the time, group 5 is empty.
                var regex = new System.Text.RegularExpressions.Regex(@"^([d-])([rwxt-]{3}){3}\s+\d{1,}\s+.*?(\d{1,})\s+(\w+\s+\d{1,2}\s+(?:\d{4})?)(\d{1,2}:\d{2})?\s+(.+?)\s?$",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

                foreach (Match fileEntryMatch in regex.Matches(content))
                {
                    var fileName = fileEntryMatch.Groups[6].Value;
                    // The "." and ".." entries are dropped so the recursive delete never walks
                    // into the directory itself or its parent.
                    if (fileName == "." || fileName == "..")
                    {
                        continue;
                    }

                    // Group 2 matches three times, so its Captures hold the owner, group and other
                    // triplets in that order.
                    var item = new FtpFileItem()
                    {
                        IsDirectory = fileEntryMatch.Groups[1].Value == "d",
                        Permissions = new string[] { fileEntryMatch.Groups[2].Captures[0].Value, fileEntryMatch.Groups[2].Captures[1].Value, fileEntryMatch.Groups[2].Captures[2].Value },
                        FileSize = long.Parse(fileEntryMatch.Groups[3].Value),
                        LastModifiedDate = fileEntryMatch.Groups[4].Value,
                        LastModifiedTime = fileEntryMatch.Groups[5].Value,
                        FileName = fileName
                    };

                    items.Add(item);
                }
            }
            response.Close();
            return items;
        }

        /// <summary>
        /// Builds a request for one command. KeepAlive and a group name made from ServerUri and
        /// Username let requests for the same server and login share pooled connections. The
        /// timeout is 1000 * 600 ms, which is ten minutes.
        /// </summary>
        private FtpWebRequest CreateFtpRequest(string remotePath)
        {
            var request = (FtpWebRequest)WebRequest.Create(GetFullRemotePath(remotePath));
            request.KeepAlive = true;
            request.ConnectionGroupName = ServerUri + Username;
            request.UsePassive = PassiveMode;
            request.EnableSsl = EnableSsl;

            // Credentials are attached only when both username and password are given.
            if (Username != null && Password != null)
            {
                request.Credentials = new NetworkCredential(Username, Password);
            }

            request.ServicePoint.ConnectionLimit = FtpConnectionLimit;
            request.Timeout = 1000 * 600;

            return request;
        }

        /// <summary>
        /// "/site/a" and "site/a" both become ServerUri + "/site/a"; null becomes ServerUri + "/".
        /// </summary>
        private string GetFullRemotePath(string remotePath)
        {
            var path = remotePath ?? "";
            return ServerUri + "/" + path.TrimStart('/');
        }

        public void Dispose()
        {
        }
    }
}
