/*
 * Keeps build artifacts as files under one root folder set by Init, and Init must run before any
 * file call. Every path is resolved against that root and refused if it resolves outside it.
 * Nothing is transferred here: AddArtifact and the download calls only return a signed URL of the
 * server. Reading, writing and deleting take paths relative to the root.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    /// <summary>
    /// Artifacts in a folder of the server. Paths are relative to the storage's root folder, with
    /// "/" between parts. Uploads and downloads go through the server's own artifact URL, signed
    /// with a token that BuildJobService.GetArtifactContents checks: the hex of the encrypted UTC
    /// expiry time.
    /// </summary>
    public class FileSystemArtifactStorageService : IArtifactStorageService
    {
        /// <summary>
        /// This lease applies to upload URLs and also to the download URL that GetArtifactContents
        /// returns.
        /// </summary>
        private const int UPLOAD_LEASE_MINUTES = 60;

        private ISystemSettingsService systemSettings;
        private IEncryptionService encryptionService;
        private string rootPath;

        public FileSystemArtifactStorageService(ISystemSettingsService systemSettings, IEncryptionService encryptionService)
        {
            this.systemSettings = systemSettings;
            this.encryptionService = encryptionService;
        }

        public void Init(ArtifactStorageConfigurationModel configuration)
        {
            // The settings object goes through a JSON round trip to become the file-system
            // settings type. Environment variables in the path, such as %ProgramData%, are
            // expanded, and a relative path is made absolute from the current directory.
            var settings = JsonUtility.Deserialize<ArtifactStorageSettingsFileSystem>(JsonUtility.Serialize(configuration.Settings));
            if (settings == null || string.IsNullOrEmpty(settings.Path))
            {
                throw new InvalidOperationException($"Artifact storage '{configuration.Name}' has no folder path.");
            }
            rootPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(settings.Path));
        }

        public Task<string> AddArtifact(BuildJob job, Artifact artifact)
        {
            return Task.FromResult(GetArtifactUrl(job, artifact.FileName, UPLOAD_LEASE_MINUTES));
        }

        public Task<string> GetArtifactDownloadUrl(BuildJob job, Artifact artifact, int leaseTimeoutMinutes)
        {
            return Task.FromResult(GetArtifactUrl(job, artifact.FileName, leaseTimeoutMinutes));
        }

        public async Task<ArtifactContentsModel> GetArtifactContents(BuildJob job, string artifactFileName, bool asStream)
        {
            // The requested name is normalized to forward slashes with no outer slashes to find
            // the job's artifact. When nothing matches, the name is used exactly as given.
            var artifact = job.Artifacts.FirstOrDefault(a => a.FileName.Equals(artifactFileName.Replace('\\', '/').Trim('/'), StringComparison.OrdinalIgnoreCase));
            var fileName = artifact != null ? artifact.FileName : artifactFileName;
            if (asStream)
            {
                return new ArtifactContentsModel { Stream = await ReadFile(Combine(job.ArtifactsStoragePath, fileName)) };
            }
            return new ArtifactContentsModel { DownloadUrl = GetArtifactUrl(job, fileName, UPLOAD_LEASE_MINUTES) };
        }

        public Task<Stream> CreateFile(string path)
        {
            var fullPath = GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            // An existing file is overwritten, and the caller owns and must dispose the returned
            // stream.
            return Task.FromResult<Stream>(File.Create(fullPath));
        }

        public Task<Stream> ReadFile(string path)
        {
            var fullPath = GetFullPath(path);
            if (!File.Exists(fullPath))
            {
                throw new CloudFileNotFoundException($"File '{path}' was not found in artifact storage.");
            }
            return Task.FromResult<Stream>(File.OpenRead(fullPath));
        }

        public Task DeleteFile(string path)
        {
            return DeleteFileAsync(path, CancellationToken.None);
        }

        public Task DeleteFileAsync(string path, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fullPath = GetFullPath(path);
            // Deleting a file that does not exist is not an error.
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
            return Task.CompletedTask;
        }

        public string Combine(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1)) return path2;
            if (string.IsNullOrEmpty(path2)) return path1;
            // Example: Combine("jobs\\12\\", "/a.zip") gives "jobs/12/a.zip". An empty side
            // returns the other side unchanged.
            return path1.Replace('\\', '/').TrimEnd('/') + "/" + path2.Replace('\\', '/').TrimStart('/');
        }

        private string GetFullPath(string path)
        {
            if (rootPath == null)
            {
                throw new InvalidOperationException("Artifact storage is not initialized.");
            }
            var fullPath = Path.GetFullPath(Path.Combine(rootPath, path.Replace('\\', '/').TrimStart('/')));
            // The separator is appended so that a sibling folder whose name starts with the root's
            // name is refused. The root itself, as an empty path yields, is refused too, and the
            // comparison is case-sensitive.
            if (!fullPath.StartsWith(rootPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"Path '{path}' is outside of artifact storage.");
            }
            return fullPath;
        }

        private string GetArtifactUrl(BuildJob job, string fileName, int leaseTimeoutMinutes)
        {
            var expires = DateTime.UtcNow.AddMinutes(leaseTimeoutMinutes).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            // The 19-character expiry is encrypted under the master key. With CBC's PKCS7 padding
            // that is 32 bytes, so the token is 64 hex characters.
            var token = Convert.ToHexString(Convert.FromBase64String(encryptionService.Encrypt(expires))).ToLowerInvariant();
            var applicationUrl = (systemSettings.GetGeneralSettings().ApplicationUrl ?? "").TrimEnd('/');
            // Each segment is escaped separately so the slashes survive: "logs/build log.txt"
            // becomes "logs/build%20log.txt".
            var path = string.Join("/", fileName.Split('/').Select(Uri.EscapeDataString));
            return $"{applicationUrl}/api/buildjobs/{job.JobId}/artifacts/{path}?token={token}";
        }
    }
}
