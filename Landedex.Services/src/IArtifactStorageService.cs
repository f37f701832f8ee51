/*
 * Stores and retrieves build artifacts and raw files in one configured storage backend. Init
 * supplies the configuration, and no other member receives it. Artifacts are addressed by build
 * job and artifact, while files are addressed by path strings joined with Combine.
 */
using Landedex.Entities;
using Landedex.Models;
using System.IO;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IArtifactStorageService
    {
        void Init(ArtifactStorageConfigurationModel configuration);

        Task<string> AddArtifact(BuildJob job, Artifact artifact);
        Task<string> GetArtifactDownloadUrl(BuildJob job, Artifact artifact, int leaseTimeoutMinutes);
        Task<ArtifactContentsModel> GetArtifactContents(BuildJob job, string artifactFileName, bool asStream);

        Task<Stream> CreateFile(string path);
        Task<Stream> ReadFile(string path);
        Task DeleteFile(string path);

        Task DeleteFileAsync(string path, System.Threading.CancellationToken cancellationToken);

        string Combine(string path1, string path2);
    }
}
