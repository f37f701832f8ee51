// Stand-in for the client of Microsoft's Web Deploy service (msdeploy), which is not served here:
// the members the WebDeploy provider calls. No server is contacted. SyncTo works out what the sync
// would change (the source's files, less those that skip directives exclude) and appends one JSON
// line per sync (source, destination, credentials' user and authentication type, options,
// parameters, files) to the file that LANDEDEX_WEBDEPLOY_LOG names (default: landedex-webdeploy.log
// in the temp folder). Each file is reported through the destination's Trace as "Adding file".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Landedex.Deploy.WebDeploy.Client
{
    public class DeploymentSyncOptions
    {
        public bool DoNotDeleteRule { get; set; }
        public bool AppOfflineRule { get; set; }
        public bool UseChecksum { get; set; }
    }

    public class DeploymentTraceEventArgs
    {
        public TraceLevel EventLevel { get; set; }
        public string Message { get; set; }
    }

    public class DeploymentBaseOptions
    {
        public int RetryAttempts { get; set; } = 5;
        public int RetryInterval { get; set; } = 1000;
        public List<DeploymentSkipDirective> SkipDirectives { get; } = new List<DeploymentSkipDirective>();
        public TraceLevel TraceLevel { get; set; }
        [JsonIgnore] public Action<DeploymentTraceEventArgs> Trace { get; set; }
        public string ComputerName { get; set; }
        public string UserName { get; set; }
        [JsonIgnore] public string Password { get; set; }
        public string AuthenticationType { get; set; }
        public bool ContentLibExtension { get; set; }
    }

    public class DeploymentSkipDirective
    {
        public DeploymentSkipDirective(string name, string directive, bool enabled)
        {
            Name = name;
            Directive = directive;
            Enabled = enabled;
        }

        public string Name { get; }
        public string Directive { get; }
        public bool Enabled { get; }
    }

    public class DeploymentProviderOptions
    {
        public DeploymentProviderOptions(string factoryName, string path)
        {
            Name = factoryName;
            Path = path;
        }

        public string Name { get; }
        public string Path { get; }
        public IDictionary<string, object> ProviderSettings { get; } = new Dictionary<string, object>();
    }

    public class DeploymentSyncParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class DeploymentSyncParameterCollection : IEnumerable<DeploymentSyncParameter>
    {
        private readonly List<DeploymentSyncParameter> items = new List<DeploymentSyncParameter>();

        internal void Add(string name, string value) => items.Add(new DeploymentSyncParameter { Name = name, Value = value });
        public bool Contains(string name) => items.Any(p => p.Name == name);
        public DeploymentSyncParameter this[string name] => items.First(p => p.Name == name);
        public IEnumerator<DeploymentSyncParameter> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DeploymentChangeSummary
    {
        public int TotalChanges => ObjectsAdded + ObjectsDeleted + ObjectsUpdated;
        public int ObjectsAdded { get; set; }
        public int ObjectsDeleted { get; set; }
        public int ObjectsUpdated { get; set; }
        public long BytesCopied { get; set; }
    }

    public class DeploymentObject : IDisposable
    {
        private static readonly object LogLock = new object();
        private readonly DeploymentProviderOptions source;
        private readonly DeploymentBaseOptions sourceOptions;

        private DeploymentObject(DeploymentProviderOptions source, DeploymentBaseOptions sourceOptions)
        {
            this.source = source;
            this.sourceOptions = sourceOptions;
            // a package declares its parameters in parameters.xml at its root
            if (source.Name == "sitemanifest" && File.Exists(source.Path))
            {
                using (var zip = ZipFile.OpenRead(source.Path))
                {
                    var entry = zip.GetEntry("parameters.xml");
                    if (entry != null)
                    {
                        using (var stream = entry.Open())
                        {
                            foreach (var parameter in XDocument.Load(stream).Root.Elements("parameter"))
                                SyncParameters.Add((string)parameter.Attribute("name"), (string)parameter.Attribute("defaultValue"));
                        }
                    }
                }
            }
        }

        public DeploymentSyncParameterCollection SyncParameters { get; } = new DeploymentSyncParameterCollection();

        public static DeploymentObject Create(DeploymentProviderOptions providerOptions, DeploymentBaseOptions baseOptions)
        {
            return new DeploymentObject(providerOptions, baseOptions);
        }

        public static DeploymentObject Create(string provider, string path, DeploymentBaseOptions baseOptions)
        {
            return new DeploymentObject(new DeploymentProviderOptions(provider, path), baseOptions);
        }

        public Task<DeploymentChangeSummary> SyncTo(string provider, string path, DeploymentBaseOptions destinationOptions, DeploymentSyncOptions syncOptions, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var skips = sourceOptions.SkipDirectives.Concat(destinationOptions.SkipDirectives).Where(s => s.Enabled)
                .Select(s => Regex.Match(s.Directive, "absolutePath=(.*)$").Groups[1].Value).Where(p => p != "").ToList();
            // skip paths are regular expressions over Windows paths, as the service sees them
            var files = ListSourceFiles().Where(f => !skips.Any(s => Regex.IsMatch(f.Key.Replace('/', '\\'), s, RegexOptions.IgnoreCase))).ToList();

            var summary = new DeploymentChangeSummary { ObjectsAdded = files.Count, BytesCopied = files.Sum(f => f.Value) };
            foreach (var file in files)
                destinationOptions.Trace?.Invoke(new DeploymentTraceEventArgs { EventLevel = TraceLevel.Info, Message = $"Adding file ({path}/{file.Key})." });

            var record = new
            {
                time = DateTime.UtcNow,
                source = new { provider = source.Name, path = source.Path, settings = source.ProviderSettings, options = sourceOptions },
                destination = new { provider, path, options = destinationOptions },
                syncOptions,
                parameters = SyncParameters,
                files = files.Select(f => f.Key),
                summary
            };
            var log = Environment.GetEnvironmentVariable("LANDEDEX_WEBDEPLOY_LOG") ?? Path.Combine(Path.GetTempPath(), "landedex-webdeploy.log");
            lock (LogLock)
                File.AppendAllText(log, JsonConvert.SerializeObject(record) + Environment.NewLine);
            return Task.FromResult(summary);
        }

        /// <summary>
        /// Relative paths (forward slashes) and sizes of the files the source holds; a command has none.
        /// </summary>
        private IEnumerable<KeyValuePair<string, long>> ListSourceFiles()
        {
            if (source.Name == "sitemanifest")
            {
                using (var zip = ZipFile.OpenRead(source.Path))
                    return zip.Entries.Where(e => e.Name != "" && e.FullName != "parameters.xml" && e.FullName != "archive.xml" && e.FullName != "systemInfo.xml")
                        .Select(e => new KeyValuePair<string, long>(e.FullName, e.Length)).ToList();
            }
            if (Directory.Exists(source.Path))
            {
                var root = Path.GetFullPath(source.Path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                    .Select(f => new KeyValuePair<string, long>(f.Substring(root.Length).Replace('\\', '/'), new FileInfo(f).Length)).ToList();
            }
            return Enumerable.Empty<KeyValuePair<string, long>>();
        }

        public void Dispose()
        {
        }
    }
}
