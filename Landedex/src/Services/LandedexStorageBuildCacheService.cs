/*
 * Keeps build cache items in the storage server behind LandedexStorageApi, with one container per
 * account and each project's objects under its own prefix. GetBuildCacheItems first makes sure the
 * account's container exists with a quota matching the account's cache size. It then lists the
 * project's objects and turns each one into a BuildCacheItem carrying signed download and delete
 * URLs. GetBuildCacheItemUploadUrl hands out signed upload URLs for the same path layout. Init
 * must run first, because both API clients are built from its settings.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Diagnostics;

namespace Landedex.Services
{
    public class LandedexStorageBuildCacheService : IBuildCacheService
    {
        public class Container
        {
            public string Name { get; set; }
            public long QuotaBytes { get; set; }
        }

        private BuildCacheSettingsLandedexStorage providerSettings;
        private LandedexStorageApi _storageApi;
        private LandedexStorageApi _internalStorageApi;
        private IApplicationSettings appSettings;

        public LandedexStorageBuildCacheService(IApplicationSettings appSettings)
        {
            this.appSettings = appSettings;
        }
        
        public void Init(BuildCacheConfigurationModel configuration)
        {
            // Settings are round-tripped through JSON to map the generic settings object onto the
            // typed storage settings.
            providerSettings = JsonUtility.Deserialize<BuildCacheSettingsLandedexStorage>(JsonUtility.Serialize(configuration.Settings));
        }

        public async Task<IList<BuildCacheItem>> GetBuildCacheItems(BuildJob job)
        {
            var project = job.Build.Project;
            var containerName = GetContainerName(project.Account);
            var projectPrefix = GetProjectPrefix(project);
            // BuildCacheSize is multiplied by 1024 twice, e.g. 100 gives 104857600. The L suffixes
            // keep the product in long arithmetic, so large sizes do not overflow int.
            long quotaBytes = project.Account.BuildCacheSize * 1024L * 1024L;
            // A missing container is created with the quota, and an existing one whose stored
            // quota differs is updated. A container without Quota-Bytes metadata reads as 0, so
            // any positive quota updates it. Failures are wrapped with a message naming the step
            // that failed.
            var container = await GetContainer(containerName);
            if (container == null)
            {
                try
                {
                    await CreateContainer(containerName, quotaBytes);
                }
                catch (Exception e)
                {
                    throw new Exception("Error creating LandeDex Storage container: " + e.Message, e);
                }
            }
            else if (container.QuotaBytes != quotaBytes)
            {
                try
                {
                    await UpdateContainer(containerName, quotaBytes);
                }
                catch (Exception e)
                {
                    throw new Exception("Error updating LandeDex Storage container: " + e.Message, e);
                }
            }

            // Metadata is requested because most of each item's fields are read from it.
            var objects = await ListObjects(containerName, projectPrefix, includeMetadata: true);
            var buildCacheItems = new List<BuildCacheItem>();
            foreach (var o in objects)
            {
                // Object names are expected as projectPrefix + JobNameHash + "/" + PathHash, the
                // layout GetBuildCacheItemUploadUrl produces, e.g. "project-7/abc/def" yields abc
                // and def. Crc32, IsDirectory and OriginalPath metadata must be present or the
                // lookup throws, while Platform defaults to Windows when absent. Download links
                // last 30 minutes, and delete links last as many minutes as the
                // System.MaximumJobTimeoutMinutes setting.
                var buildCacheItem = new BuildCacheItem()
                {
                    JobNameHash = o.FileName.Substring(projectPrefix.Length).Split('/')[0],
                    PathHash = o.FileName.Substring(projectPrefix.Length).Split('/')[1],
                    Size = o.Size,
                    Crc32 = o.Metadata["Crc32"],
                    IsDirectory = bool.Parse(o.Metadata["IsDirectory"]),
                    OriginalPath = o.Metadata["OriginalPath"],
                    Platform = o.Metadata.ContainsKey("Platform") ? o.Metadata["Platform"] : "Windows",
                    GetUrl = GetDownloadUrl(containerName, o.FileName, expirationMinutes: 30),
                    DeleteUrl = GetDeleteUrl(containerName, o.FileName, int.Parse(appSettings.GetSetting("System.MaximumJobTimeoutMinutes")))
                };
                buildCacheItems.Add(buildCacheItem);
            }

            return buildCacheItems;
        }

        public Task<string> GetBuildCacheItemUploadUrl(BuildJob job, BuildCacheItem buildCacheItem)
        {
            var project = job.Build.Project;
            var containerName = GetContainerName(project.Account);
            var projectPrefix = GetProjectPrefix(project);
            // Builds the path that GetBuildCacheItems later splits back into JobNameHash and
            // PathHash. The upload URL lasts 10 minutes.
            var objectPath = projectPrefix + buildCacheItem.JobNameHash + "/" + buildCacheItem.PathHash;
            return Task.FromResult(GetUploadUrl(containerName, objectPath, expirationMinutes: 10));
        }

        private async Task<Container> GetContainer(string containerName)
        {
            var metadata = await StorageApi.GetContainerMetaData(containerName);
            if (metadata == null)
                return null;

            var container = new Container();
            container.Name = containerName;
            // Without a Quota-Bytes entry, QuotaBytes stays 0.
            if (metadata.ContainsKey("Quota-Bytes"))
                container.QuotaBytes = long.Parse(metadata["Quota-Bytes"]);
            return container;
        }

        private async Task CreateContainer(string containerName, long quotaBytes)
        {
            var metadata = new Dictionary<string, string>();
            // A zero or negative quota is left out of the metadata rather than stored.
            if (quotaBytes > 0)
                metadata["Quota-Bytes"] = quotaBytes.ToString();

            await StorageApi.CreateContainer(containerName, metadata);
        }

        private async Task UpdateContainer(string containerName, long quotaBytes)
        {
            var metadata = new Dictionary<string, string>();
            metadata["Quota-Bytes"] = quotaBytes.ToString();
            await StorageApi.UpdateContainerMetadata(containerName, metadata);
        }

        private async Task DeleteContainer(string regionName, string containerName)
        {
            await StorageApi.DeleteContainer(containerName);
        }

        /// <summary>
        /// Signed URLs handed out to callers come from InternalStorageApi, built on
        /// StorageServerUrl. Container management and listing use StorageApi, built on
        /// ExternalStorageServerUrl.
        /// </summary>
        private string GetUploadUrl(string containerName, string filePath, int expirationMinutes)
        {
            var url = InternalStorageApi.GetTempUrl("PUT", containerName, filePath, expirationMinutes);
            return url.ToString();
        }

        private string GetDownloadUrl(string containerName, string filePath, int expirationMinutes)
        {
            var url = InternalStorageApi.GetTempUrl("GET", containerName, filePath, expirationMinutes);
            return url.ToString();
        }

        private string GetDeleteUrl(string containerName, string filePath, int expirationMinutes)
        {
            var url = InternalStorageApi.GetTempUrl("DELETE", containerName, filePath, expirationMinutes);
            return url.ToString();
        }
        
        /// <summary>
        /// Lists without metadata because only names are needed, then deletes the project's objects
        /// one at a time. The container itself and other projects' objects are left in place.
        /// </summary>
        public async Task DeleteCache(Project project)
        {
            Trace.TraceInformation("Deleting LandeDex Storage build cache for project: {0}", project.ProjectId);

            var containerName = GetContainerName(project.Account);
            var projectPrefix = GetProjectPrefix(project);

            var objects = await ListObjects(containerName, projectPrefix);
            foreach (var o in objects)
            {
                await DeleteObject(containerName, o.FileName);
            }
        }

        private Task<IEnumerable<Landedex.Models.CloudStorageObject>> ListObjects(string containerName, string prefix, bool includeMetadata = false)
        {
            return StorageApi.ListObjects(containerName, prefix, includeMetadata);
        }

        private async Task DeleteObject(string containerName, string objectPath)
        {
            await StorageApi.DeleteObject(containerName, objectPath);
        }

        /// <summary>
        /// Both clients are built on first use from providerSettings and then kept, so Init must
        /// have run before the first access.
        /// </summary>
        private LandedexStorageApi StorageApi
        {
            get
            {
                if (this._storageApi == null)
                {
                    this._storageApi = new LandedexStorageApi(providerSettings.ExternalStorageServerUrl, providerSettings.SigningPrivateKeyBase64);
                }
                return this._storageApi;
            }
        }

        private LandedexStorageApi InternalStorageApi
        {
            get
            {
                if (this._internalStorageApi == null)
                {
                    this._internalStorageApi = new LandedexStorageApi(providerSettings.StorageServerUrl, providerSettings.SigningPrivateKeyBase64);
                }
                return this._internalStorageApi;
            }
        }

        /// <summary>
        /// One container per account, e.g. account 12 maps to build-cache-12. The trailing slash in
        /// the project prefix keeps "project-1/" from matching the objects of project 10.
        /// </summary>
        private string GetContainerName(Account account)
        {
            return string.Format("build-cache-{0}", account.AccountId);
        }

        private string GetProjectPrefix(Project project)
        {
            return string.Format("project-{0}/", project.ProjectId);
        }
    }
}
