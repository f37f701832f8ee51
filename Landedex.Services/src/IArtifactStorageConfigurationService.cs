using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services
{
    /// <summary>
    /// Artifact storage configuration per account, with a system default.
    /// </summary>
    public interface IArtifactStorageConfigurationService
    {
        IList<ArtifactStorageConfigurationModel> GetStorages(Account account);
        ArtifactStorageConfigurationModel GetStorage(Account account, int artifactStorageId);
        void AddStorage(Account account, AddArtifactStorageConfigurationRequest request);
        void UpdateStorage(Account account, UpdateArtifactStorageConfigurationRequest request);
        void DeleteStorage(Account account, int artifactStorageId);

        /// <exception cref="AccountArtifactStorageException">Thrown when no artifact storage with the provided name for the provided account.</exception>
        Task<ArtifactStorageConfigurationModel> FindStorageByName(Account account, string storageName);

        /// <summary>
        /// Default storage used when an account has none configured.
        /// </summary>
        ArtifactStorageConfigurationModel GetSystemStorageConfiguration();
        IArtifactStorageService GetSystemStorageService();

        /// <exception cref="ArtifactStorageException">Thrown when configuration with the provided ID is not found or service for configuration provider cannot be found.</exception>
        IArtifactStorageService GetStorageService(int? artifactStorageId);
    }
}
