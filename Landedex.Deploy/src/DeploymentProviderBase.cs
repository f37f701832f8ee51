using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Utilities;

namespace Landedex.Deploy
{
    /// <summary>
    /// Settings, artifact selection, download and temp folder helpers shared by the deployment providers.
    /// </summary>
    public abstract class DeploymentProviderBase
    {
        private static readonly HttpClient httpClient = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        /// <summary>
        /// Content types for extensions that the general MIME map lacks or gets wrong; keys start with a dot.
        /// </summary>
        protected static readonly IDictionary<string, string> ExtraMimeMaps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".json", "application/json" },
            { ".svg", "image/svg+xml" },
            { ".woff", "font/woff" },
            { ".woff2", "font/woff2" },
            { ".wasm", "application/wasm" },
            { ".webmanifest", "application/manifest+json" }
        };

        protected static string GetMandatorySetting(IDictionary<string, string> settings, string name)
        {
            var value = GetOptionalSetting(settings, name);
            if (string.IsNullOrWhiteSpace(value))
                throw new Exception($"\"{name}\" setting is required.");
            return value;
        }

        protected static string GetOptionalSetting(IDictionary<string, string> settings, string name)
        {
            return settings.TryGetValue(name, out string value) ? value : null;
        }

        protected static string GetContextEnvironmentVariable(IDeploymentContext context, string name, string defaultValue)
        {
            return context.EnvironmentVariables.TryGetValue(name, out string value) && !string.IsNullOrEmpty(value) ? value : defaultValue;
        }

        /// <summary>
        /// Artifacts whose name or file name is one of the filter's items (comma-separated, wildcards allowed);
        /// an empty filter gives them all.
        /// </summary>
        protected static IEnumerable<DeployableArtifact> FilterArtifacts(IEnumerable<DeployableArtifact> artifacts, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return artifacts.ToList();

            var globs = filter.SplitList().Select(f => new FileGlob(f)).ToList();
            return artifacts.Where(a => globs.Any(g => (a.Name != null && g.IsMatch(a.Name)) || (a.FileName != null && g.IsMatch(a.FileName)))).ToList();
        }

        /// <summary>
        /// The one artifact to deploy: the first that the "artifact" setting names, else the only artifact of the given type.
        /// </summary>
        protected static DeployableArtifact SelectSingleArtifact(IDeploymentContext context, IDictionary<string, string> providerSettings, ArtifactType artifactType, string providerName)
        {
            var filter = GetOptionalSetting(providerSettings, "artifact");
            if (!string.IsNullOrWhiteSpace(filter))
            {
                var artifact = FilterArtifacts(context.Artifacts, filter).FirstOrDefault();
                if (artifact == null)
                    throw new Exception($"No artifact matches \"{filter}\" to deploy to {providerName}.");
                return artifact;
            }

            var artifacts = context.Artifacts.Where(a => a.Type == artifactType).ToList();
            if (artifacts.Count == 0)
                throw new Exception($"No artifacts of type {artifactType} were found to deploy to {providerName}.");
            if (artifacts.Count > 1)
                throw new Exception($"Several artifacts of type {artifactType} were found; set \"artifact\" to the one to deploy to {providerName}.");
            return artifacts[0];
        }

        /// <summary>
        /// Path with forward slashes, no repeated, leading or trailing slashes; null stays null.
        /// </summary>
        protected static string SanitizePath(string path)
        {
            if (path == null)
                return null;
            return string.Join("/", path.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public static string CreateTempPath()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(path);
            return path;
        }

        public static void DeleteTempPath(string path)
        {
            try
            {
                if (path != null && Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning("Cannot delete temp folder {0}: {1}", path, ex.Message);
            }
        }

        /// <summary>
        /// Reads the artifact from its local file when it has one, else from its URL.
        /// </summary>
        protected static async Task<Stream> GetArtifactSourceStream(DeployableArtifact artifact)
        {
            if (!string.IsNullOrEmpty(artifact.LocalPath) && File.Exists(artifact.LocalPath))
                return File.OpenRead(artifact.LocalPath);

            var response = await httpClient.GetAsync(artifact.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Copies the artifact into a new temp folder; the caller deletes TempDirectory when done.
        /// </summary>
        protected static async Task<DownloadArtifactResults> DownloadArtifactToTempFile(IDeploymentConsole console, IDeploymentContext context, DeployableArtifact artifact)
        {
            var results = new DownloadArtifactResults { TempDirectory = CreateTempPath() };
            results.LocalPath = Path.Combine(results.TempDirectory, Path.GetFileName(artifact.FileName.Replace('\\', '/')));

            console.Write($"Downloading {artifact.FileName} ({artifact.Size:N0} bytes)...");
            using (var source = await GetArtifactSourceStream(artifact).ConfigureAwait(false))
            using (var target = File.Create(results.LocalPath))
            {
                await source.CopyToAsync(target).ConfigureAwait(false);
            }
            console.WriteLine("OK", ConsoleColor.Green);
            return results;
        }

        protected class DownloadArtifactResults
        {
            public string TempDirectory { get; set; }
            public string LocalPath { get; set; }
        }
    }
}
