// Stand-in for Microsoft.Web.Deployment (Web Deploy), a Windows host program that is not served here.
// It does the file work of a sync: from a folder (dirPath, contentPath) or a Web Deploy package zip
// (its Content folder and parameters.xml) to a folder, or to an IIS site/application whose physical
// path it reads from the IIS stand-in (Microsoft.Web.Administration). It honours skip directives
// (absolutePath regexes), DoNotDeleteRule, AppOffline and UseChecksum, traces each change and returns
// the change summary. AppHostConfig and ArchiveDir (site backup) are not part of this stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Web.Administration;

namespace Microsoft.Web.Deployment
{
    public enum DeploymentWellKnownProvider { Auto, AppHostConfig, ArchiveDir, ContentPath, DirPath, Package }

    public static class DeploymentManager
    {
        public static DeploymentObject CreateObject(DeploymentWellKnownProvider provider, string path, DeploymentBaseOptions baseOptions)
        {
            return new DeploymentObject(provider, path, baseOptions);
        }
    }

    public class DeploymentObject : IDisposable
    {
        private readonly DeploymentBaseOptions sourceOptions;
        private readonly string contentPath;
        private readonly string packageTempPath;

        public DeploymentSyncParameterCollection SyncParameters { get; } = new DeploymentSyncParameterCollection();

        internal DeploymentObject(DeploymentWellKnownProvider provider, string path, DeploymentBaseOptions baseOptions)
        {
            sourceOptions = baseOptions;
            if (provider == DeploymentWellKnownProvider.Package)
            {
                packageTempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                ZipFile.ExtractToDirectory(path, packageTempPath);
                var parameters = Path.Combine(packageTempPath, "parameters.xml");
                if (File.Exists(parameters))
                {
                    foreach (var parameter in XDocument.Load(parameters).Descendants("parameter"))
                    {
                        SyncParameters.Add(new DeploymentSyncParameter { Name = (string)parameter.Attribute("name"), Value = (string)parameter.Attribute("defaultValue") });
                    }
                }
                // Packages keep the site under Content\<drive>\...\PackageTmp: the content root is the
                // first folder below Content that holds files or more than one folder.
                contentPath = Path.Combine(packageTempPath, "Content");
                while (Directory.Exists(contentPath) && !Directory.GetFiles(contentPath).Any() && Directory.GetDirectories(contentPath).Length == 1)
                {
                    contentPath = Directory.GetDirectories(contentPath)[0];
                }
            }
            else
            {
                contentPath = ResolvePath(provider, path);
            }
        }

        public DeploymentChangeSummary SyncTo(DeploymentWellKnownProvider provider, string path, DeploymentBaseOptions baseOptions, DeploymentSyncOptions syncOptions)
        {
            if (provider == DeploymentWellKnownProvider.Auto && SyncParameters.Contains("IIS Web Application Name"))
            {
                path = SyncParameters["IIS Web Application Name"].Value;
            }
            var destination = ResolvePath(provider, path);
            var skips = sourceOptions.SkipDirectives.Concat(baseOptions.SkipDirectives).ToList();
            var summary = new DeploymentChangeSummary();
            var keepDeleted = syncOptions.Rules.Any(r => r.Name == "DoNotDeleteRule");
            var appOffline = syncOptions.Rules.Any(r => r.Name == "AppOffline") ? Path.Combine(destination, "app_offline.htm") : null;

            Directory.CreateDirectory(destination);
            if (appOffline != null)
            {
                File.WriteAllText(appOffline, "<html><body>The application is being updated.</body></html>");
            }

            var sourceFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.GetFiles(contentPath, "*", SearchOption.AllDirectories))
            {
                var relative = file.Substring(contentPath.Length).TrimStart(Path.DirectorySeparatorChar);
                var target = Path.Combine(destination, relative);
                if (IsSkipped(skips, file, target))
                {
                    continue;
                }
                sourceFiles.Add(relative);
                var exists = File.Exists(target);
                if (exists && SameContent(file, target, syncOptions.UseChecksum))
                {
                    continue;
                }
                baseOptions.OnTrace(TraceLevel.Info, $"{(exists ? "Updating" : "Adding child")} filePath ({target}).");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
                summary.BytesCopied += new FileInfo(file).Length;
                if (exists) summary.ObjectsUpdated++; else summary.ObjectsAdded++;
            }

            if (!keepDeleted)
            {
                // Only files are deleted here, so folders the source lacks stay behind, even when
                // left empty. Web Deploy also deletes such destination folders and counts them in
                // the change summary.
                foreach (var target in Directory.GetFiles(destination, "*", SearchOption.AllDirectories))
                {
                    var relative = target.Substring(destination.Length).TrimStart(Path.DirectorySeparatorChar);
                    if (target == appOffline || sourceFiles.Contains(relative) || IsSkipped(skips, Path.Combine(contentPath, relative), target))
                    {
                        continue;
                    }
                    baseOptions.OnTrace(TraceLevel.Info, $"Deleting filePath ({target}).");
                    File.Delete(target);
                    summary.ObjectsDeleted++;
                }
            }

            if (appOffline != null && !sourceFiles.Contains("app_offline.htm"))
            {
                File.Delete(appOffline);
            }
            return summary;
        }

        private static string ResolvePath(DeploymentWellKnownProvider provider, string path)
        {
            switch (provider)
            {
                case DeploymentWellKnownProvider.DirPath:
                    return Path.GetFullPath(path);
                case DeploymentWellKnownProvider.ContentPath:
                case DeploymentWellKnownProvider.Auto:
                    if (Directory.Exists(path))
                    {
                        return Path.GetFullPath(path);
                    }
                    // "Site/app": the physical path of the IIS application, or of the site's root.
                    var parts = path.Split(new[] { '/' }, 2);
                    using (var serverManager = new ServerManager())
                    {
                        var site = serverManager.Sites[parts[0]];
                        if (site == null)
                        {
                            throw new Exception($"Site '{parts[0]}' does not exist.");
                        }
                        var application = site.Applications["/" + (parts.Length > 1 ? parts[1] : "")];
                        var physicalPath = application != null
                            ? application.VirtualDirectories[0].PhysicalPath
                            : Path.Combine(site.Applications["/"].VirtualDirectories[0].PhysicalPath, parts[1]);
                        return Environment.ExpandEnvironmentVariables(physicalPath);
                    }
                // Package lands here too, so in this stub a package can be a source but not a
                // destination. Web Deploy can write a package as the target of a sync.
                default:
                    throw new NotSupportedException($"The {provider} provider is not part of the Web Deploy stand-in.");
            }
        }

        private static bool IsSkipped(IEnumerable<DeploymentSkipDirective> skips, string sourceFile, string targetFile)
        {
            return skips.Any(s => s.Enabled && s.AbsolutePath != null &&
                (s.ObjectName == "filePath" ? s.Matches(sourceFile) || s.Matches(targetFile)
                                            : s.Matches(Path.GetDirectoryName(sourceFile)) || s.Matches(Path.GetDirectoryName(targetFile))));
        }

        private static bool SameContent(string source, string target, bool useChecksum)
        {
            var sourceInfo = new FileInfo(source);
            var targetInfo = new FileInfo(target);
            if (sourceInfo.Length != targetInfo.Length)
            {
                return false;
            }
            return useChecksum ? File.ReadAllBytes(source).SequenceEqual(File.ReadAllBytes(target)) : sourceInfo.LastWriteTimeUtc <= targetInfo.LastWriteTimeUtc;
        }

        public void Dispose()
        {
            if (packageTempPath != null && Directory.Exists(packageTempPath))
            {
                Directory.Delete(packageTempPath, true);
            }
        }
    }

    public class DeploymentBaseOptions
    {
        public TraceLevel TraceLevel { get; set; } = TraceLevel.Off;

        public List<DeploymentSkipDirective> SkipDirectives { get; } = new List<DeploymentSkipDirective>();

        public event EventHandler<DeploymentTraceEventArgs> Trace;

        internal void OnTrace(TraceLevel level, string message)
        {
            if (level <= TraceLevel)
            {
                Trace?.Invoke(this, new DeploymentTraceEventArgs { EventLevel = level, Message = message });
            }
        }
    }

    public class DeploymentTraceEventArgs : EventArgs
    {
        public TraceLevel EventLevel { get; internal set; }

        public string Message { get; internal set; }
    }

    public class DeploymentSkipDirective
    {
        public DeploymentSkipDirective(string name, string directive, bool enabled)
        {
            // The name argument is dropped and there is no Name property. Of the directive's
            // attributes only objectName and absolutePath are kept, so attributes such as
            // skipAction do nothing here, unlike in Web Deploy.
            Enabled = enabled;
            // "objectName=dirPath,absolutePath=logs"
            var attributes = directive.Split(',').Select(a => a.Split(new[] { '=' }, 2)).Where(a => a.Length == 2).ToDictionary(a => a[0].Trim(), a => a[1].Trim());
            attributes.TryGetValue("objectName", out var objectName);
            attributes.TryGetValue("absolutePath", out var absolutePath);
            ObjectName = objectName;
            AbsolutePath = absolutePath;
        }

        public bool Enabled { get; }

        internal string ObjectName { get; }

        internal string AbsolutePath { get; }

        // skip paths are regular expressions over Windows paths, as the service sees them
        internal bool Matches(string path)
        {
            return Regex.IsMatch(path.Replace('/', '\\'), AbsolutePath, RegexOptions.IgnoreCase);
        }
    }

    public class DeploymentRule
    {
        public string Name { get; internal set; }
    }

    public class DeploymentSyncOptions
    {
        public List<DeploymentRule> Rules { get; } = new List<DeploymentRule>();

        public bool UseChecksum { get; set; }

        public static Dictionary<string, DeploymentRule> GetAvailableRules()
        {
            // Only these two rules are offered, and SyncTo looks at rules by name alone. Web
            // Deploy returns its full set of built-in rules, each of which can change how a sync
            // behaves.
            return new[] { "DoNotDeleteRule", "AppOffline" }.ToDictionary(n => n, n => new DeploymentRule { Name = n });
        }
    }

    public class DeploymentChangeSummary
    {
        public int ObjectsAdded { get; internal set; }

        public int ObjectsDeleted { get; internal set; }

        public int ObjectsUpdated { get; internal set; }

        public long BytesCopied { get; internal set; }

        public int TotalChanges => ObjectsAdded + ObjectsDeleted + ObjectsUpdated;
    }

    public class DeploymentSyncParameter
    {
        public string Name { get; internal set; }

        public string Value { get; set; }
    }

    public class DeploymentSyncParameterCollection : IEnumerable<DeploymentSyncParameter>
    {
        private readonly List<DeploymentSyncParameter> parameters = new List<DeploymentSyncParameter>();

        public DeploymentSyncParameter this[string name] => parameters.First(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name)
        {
            return parameters.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal void Add(DeploymentSyncParameter parameter)
        {
            parameters.Add(parameter);
        }

        public IEnumerator<DeploymentSyncParameter> GetEnumerator()
        {
            return parameters.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
