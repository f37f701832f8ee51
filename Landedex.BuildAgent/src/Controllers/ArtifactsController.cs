/*
 * Web API actions that register build artifacts for the current job with the job hub. The POST
 * action settles the artifact type, records the artifact in the shared IBuildContext, then asks
 * IBuildJobHubClient.AddArtifact for an upload URL and returns it with the context's storage type.
 * The PUT action later reports an artifact's size through UpdateArtifact. Both actions address the
 * hub with the context's JobId.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using Landedex.BuildAgent.Api;
using Landedex.Utilities;
using LandedexSdk = Landedex.Models;
using static System.Diagnostics.Trace;

namespace Landedex.BuildAgent.Controllers
{
    public class ArtifactsController : ApiController
    {
        private IBuildContext context;
        private IBuildJobHubClient jobHubClient;
        private IApplicationSettings appSettings;

        public ArtifactsController(IBuildContext context,
            IBuildJobHubClient jobHubClient,
            IApplicationSettings appSettings)
        {
            this.context = context;
            this.jobHubClient = jobHubClient;
            this.appSettings = appSettings;
        }

        /// <summary>
        /// Worked case: Path "out/app.NUPKG" with no Type gives FileName "app.NUPKG", and the
        /// extension ".NUPKG" matches ignoring case, so the type becomes NuGetPackage.
        /// </summary>
        [HttpPost]
        [Route("api/artifacts")]
        public async Task<AddArtifactResponse> PushArtifact(AddArtifactRequest request)
        {
            TraceInformation($"Start API: PushArtifact: {JsonUtility.Serialize(request, false)}");

            // A missing or empty Path fails before anything is recorded or sent to the hub.
            if (string.IsNullOrEmpty(request.Path))
                throw new ArgumentNullException("path");

            // FileName falls back to the last segment of Path, so "bin/site.zip" gives "site.zip".
            if (string.IsNullOrEmpty(request.FileName))
                request.FileName = System.IO.Path.GetFileName(request.Path);

            var artifactType = ArtifactType.Auto;

            // A null Type keeps Auto. Any other value must name an ArtifactType member, ignoring
            // case, or the request fails; an empty string fails as well. An explicit "Auto" also
            // leads to the extension check below.
            if (request.Type != null && !Enum.TryParse(request.Type, true, out artifactType))
                throw new ArgumentOutOfRangeException($"Unknown artifact type: {request.Type}");

            if (artifactType == ArtifactType.Auto)
            {
                // GetExtension keeps only the last dot suffix, so "a.tar.zip" is treated as Zip. A
                // path with no matching extension ends up as File.
                string extension = System.IO.Path.GetExtension(request.Path);

                if (extension.Equals(".cspkg", StringComparison.OrdinalIgnoreCase))
                    artifactType = ArtifactType.AzureCloudService;
                else if (extension.Equals(".cscfg", StringComparison.OrdinalIgnoreCase))
                    artifactType = ArtifactType.AzureCloudServiceConfig;
                else if (extension.Equals(".nupkg", StringComparison.OrdinalIgnoreCase))
                    artifactType = ArtifactType.NuGetPackage;
                else if (extension.Equals(".dacpac", StringComparison.OrdinalIgnoreCase))
                    artifactType = ArtifactType.SsdtPackage;
                else if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    artifactType = ArtifactType.Zip;
                else
                    artifactType = ArtifactType.File;
            }

            // The artifact is stored in the context before the size lookup and the hub call, so it
            // remains recorded even if either of those throws.
            context.AddOrUpdateArtifact(new LandedexSdk.BuildArtifactModel
            {
                FileName = request.FileName,
                Name = request.Name,
                Path = request.Path,
                Type = artifactType.ToString(),
            });

            var fileSize = FileSystemUtility.GetFileSize(request.Path);

            // The returned string is the URL the caller uploads to.
            string uploadUrl = await jobHubClient.AddArtifact(context.JobId, request.FileName, request.Name, artifactType.ToString(), "", fileSize);

            // Only for file-system storage is the hub's URL passed through UpdateHost with
            // LandeDexUrl; other storage types return it unchanged.
            if (context.ArtifactStorageType == "FileSystem")
            {
                // new Uri throws if either string is not an absolute URI, which fails the request
                // after the artifact has already been recorded.
                uploadUrl = UriExtensions.UpdateHost(new Uri(uploadUrl), new Uri(context.LandeDexUrl)).ToString();
            }

            // StorageType is the same context value that decided whether the host was rewritten
            // above.
            return new AddArtifactResponse
            {
                UploadUrl = uploadUrl,
                StorageType = context.ArtifactStorageType,
            };
        }

        /// <summary>
        /// The hub receives only the file name, so it identifies the artifact by the FileName that
        /// PushArtifact sent or derived.
        /// </summary>
        [HttpPut]
        [Route("api/artifacts")]
        public async Task UpdateArtifact(UpdateArtifactRequest request)
        {
            TraceInformation("ArtifactsController.UpdateArtifact: {0}, {1}", request.FileName, request.Size);

            await jobHubClient.UpdateArtifact(context.JobId, request.FileName, request.Size);
        }
    }
}
