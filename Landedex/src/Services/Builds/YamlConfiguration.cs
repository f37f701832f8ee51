/*
 * Turns YAML text into build configuration models using YamlDotNet's representation model, without
 * any shared state. Parse loads the text, takes the first document only, and passes each top-level
 * mapping to ParseConfiguration. That method switches on each key and fills the model through
 * small converters (Text, Bool, Int, Strings, Scripts, Securable, Variables). The converters all
 * rest on Items, ForEach, Mapping and IsNull, so a null-looking node becomes null, false or an
 * empty list. A node of the wrong shape raises a FormatException naming its start position.
 * Notification sections are matched to settings classes by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landedex.Models;
using YamlDotNet.RepresentationModel;
using DeploymentSettings = Landedex.Models.DeploymentSettings;

namespace Landedex.Services.Builds
{
    /// <summary>
    /// Reads landedex.yml into build configurations. The file is one mapping (one configuration)
    /// or a list of mappings, one per branch set (branches) or matrix part (matrix only/except).
    /// A key the configuration does not know is skipped; a YAML syntax error or a node of the
    /// wrong shape throws.
    /// </summary>
    public static class YamlConfiguration
    {
        /// <summary>
        /// A null argument is read as empty text. Any documents after the first one in the stream
        /// are ignored.
        /// </summary>
        public static IList<BuildConfigurationModel> Parse(string yaml)
        {
            var stream = new YamlStream();
            // YamlDotNet throws here on malformed YAML, before any configuration is built.
            stream.Load(new StringReader(yaml ?? ""));

            var configs = new List<BuildConfigurationModel>();
            // Empty text produces no documents at all, so root stays null; a lone "~" produces a
            // null-looking scalar instead. Both cases take the same branch below.
            var root = stream.Documents.Count > 0 ? stream.Documents[0].RootNode : null;
            if (root == null || IsNull(root))
            {
                // Empty or null input still yields one default configuration. An explicit empty
                // list "[]" takes the sequence branch and yields no configurations.
                configs.Add(new BuildConfigurationModel());
            }
            else if (root is YamlSequenceNode sequence)
            {
                // Every list item must be a mapping. A bare "-" item is a plain empty scalar and
                // is rejected by Mapping.
                configs.AddRange(sequence.Children.Select(item => ParseConfiguration(Mapping(item, "configuration"))));
            }
            else
            {
                // A root that is a single scalar, such as "hello", is rejected here with a
                // FormatException.
                configs.Add(ParseConfiguration(Mapping(root, "configuration")));
            }
            return configs;
        }

        /// <summary>
        /// Entries are applied one after another onto the same model. Because build and
        /// build_script both write BuildMode, whichever of them is visited later wins. The same
        /// holds for test/test_script and for deploy/deploy_script.
        /// </summary>
        private static BuildConfigurationModel ParseConfiguration(YamlMappingNode mapping)
        {
            var c = new BuildConfigurationModel();
            foreach (var entry in mapping.Children)
            {
                var node = entry.Value;
                // Key gives null for a null-looking key, and null matches no case. With no default
                // branch, unknown keys simply fall through.
                switch (Key(entry.Key))
                {
                    case "version": c.VersionFormat = Text(node); break;
                    case "pull_requests":
                        // Only do_not_increment_build_number is read here. An empty pull_requests
                        // value does nothing, because ForEach returns early on null-looking nodes.
                        ForEach(node, (k, v) => { if (k == "do_not_increment_build_number") c.DoNotIncrementBuildNumberOnPullRequests = Bool(v); });
                        break;
                    case "init": c.InitScripts = Scripts(node); break;
                    case "branches":
                        ForEach(node, (k, v) =>
                        {
                            // Listing "only" always sets Include, while "except" sets Exclude only
                            // if no mode is set yet. So {only: [main], except: [dev]} ends as
                            // Include in either key order, with both lists kept.
                            if (k == "only") { c.IncludeBranches = Strings(v); c.BranchesMode = BranchesMode.Include; }
                            else if (k == "except") { c.ExcludeBranches = Strings(v); c.BranchesMode = c.BranchesMode ?? BranchesMode.Exclude; }
                        });
                        break;
                    case "skip_tags": c.SkipTags = Bool(node); break;
                    case "skip_non_tags": c.SkipNonTags = Bool(node); break;
                    case "skip_branch_with_pr": c.SkipBranchWithPullRequests = Bool(node); break;
                    case "skip_commits":
                        ForEach(node, (k, v) =>
                        {
                            // Message and author stay single strings. Files goes through Items, so
                            // a single path or a list of paths are both accepted.
                            if (k == "message") c.SkipCommitsMessage = Text(v);
                            else if (k == "author") c.SkipCommitsAuthor = Text(v);
                            else if (k == "files") c.SkipCommitsFiles = Strings(v);
                        });
                        break;
                    case "only_commits":
                        ForEach(node, (k, v) =>
                        {
                            if (k == "message") c.OnlyCommitsMessage = Text(v);
                            else if (k == "author") c.OnlyCommitsAuthor = Text(v);
                            else if (k == "files") c.OnlyCommitsFiles = Strings(v);
                        });
                        break;
                    case "clone_script": c.CloneScripts = Scripts(node); break;
                    case "clone_folder": c.CloneFolder = Text(node); break;
                    // An empty value leaves CloneDepth null, and non-numeric text throws. For
                    // example, "clone_depth: 5" gives 5.
                    case "clone_depth": c.CloneDepth = Int(node); break;
                    case "shallow_clone": c.ShallowClone = Bool(node); break;
                    case "clone_disabled": c.CloneDisabled = Bool(node); break;
                    case "force_https_clone": c.ForceHttpsClone = Bool(node); break;
                    case "assembly_info":
                        ForEach(node, (k, v) =>
                        {
                            if (k == "patch") c.PatchAssemblyInfo = Bool(v);
                            else if (k == "file") c.AssemblyInfoFile = Text(v);
                            else if (k == "assembly_version") c.AssemblyVersionFormat = Text(v);
                            else if (k == "assembly_file_version") c.AssemblyFileVersionFormat = Text(v);
                            else if (k == "assembly_informational_version") c.AssemblyInformationalVersionFormat = Text(v);
                        });
                        break;
                    case "dotnet_csproj":
                        ForEach(node, (k, v) =>
                        {
                            if (k == "patch") c.PatchDotnetCsproj = Bool(v);
                            else if (k == "file") c.DotnetCsprojFile = Text(v);
                            else if (k == "version") c.DotnetCsprojVersionFormat = Text(v);
                            else if (k == "version_prefix") c.DotnetCsprojVersionPrefixFormat = Text(v);
                            else if (k == "package_version") c.DotnetCsprojPackageVersionFormat = Text(v);
                            else if (k == "assembly_version") c.DotnetCsprojAssemblyVersionFormat = Text(v);
                            else if (k == "file_version") c.DotnetCsprojFileVersionFormat = Text(v);
                            else if (k == "informational_version") c.DotnetCsprojInformationalVersionFormat = Text(v);
                        });
                        break;
                    case "max_jobs": c.MaxJobs = Int(node); break;
                    case "build_cloud": c.BuildCloud = Strings(node); break;
                    case "image":
                    // Image and os are aliases for the same list. If both appear, the entry
                    // visited later replaces the other.
                    case "os": c.OperatingSystem = Strings(node); break;
                    case "services": c.Services = Strings(node); break;
                    case "stack": c.Stacks = Strings(node); break;
                    case "environment": ParseEnvironment(c, node); break;
                    case "hosts":
                        // Each key becomes a host name and its scalar value the IP. An empty
                        // "hosts:" is a plain empty scalar, not a mapping, so it throws instead of
                        // giving an empty list.
                        c.HostsEntries = Mapping(node, "hosts").Children.Select(h => new HostEntry { Host = Key(h.Key), IP = Text(h.Value) }).ToList();
                        break;
                    case "install": c.InstallScripts = Scripts(node); break;
                    case "cache": c.CacheEntries = Strings(node); break;
                    case "nuget":
                        ForEach(node, (k, v) =>
                        {
                            if (k == "account_feed") c.ConfigureNuGetAccountSource = Bool(v);
                            else if (k == "project_feed") c.ConfigureNuGetProjectSource = Bool(v);
                            else if (k == "disable_publish_on_pr") c.DisableNuGetPublishOnPullRequests = Bool(v);
                            else if (k == "disable_publish_octopus") c.DisableNuGetPublishForOctopusPackages = Bool(v);
                        });
                        break;
                    case "platform": c.Platform = Strings(node); break;
                    case "configuration": c.Configuration = Strings(node); break;
                    case "build":
                        if (node is YamlScalarNode)
                        {
                            // A scalar is read as a switch: true gives MSBuild, and false or an
                            // empty value gives None. A mapping goes to ParseBuild and leaves
                            // BuildMode untouched.
                            c.BuildMode = Bool(node) ? BuildMode.MSBuild : BuildMode.None;
                        }
                        else
                        {
                            ParseBuild(c, node);
                        }
                        break;
                    // Giving build scripts forces Script mode. This overrides an earlier build
                    // entry but not a later one.
                    case "build_script": c.BuildScripts = Scripts(node); c.BuildMode = BuildMode.Script; break;
                    case "before_build": c.BeforeBuildScripts = Scripts(node); break;
                    case "before_package": c.BeforePackageScripts = Scripts(node); break;
                    case "after_build": c.AfterBuildScripts = Scripts(node); break;
                    case "test":
                        if (node is YamlScalarNode)
                        {
                            // A scalar works like build: true gives Auto, while false or empty
                            // gives None. A mapping keeps the current TestMode and only fills the
                            // settings.
                            c.TestMode = Bool(node) ? TestMode.Auto : TestMode.None;
                        }
                        else
                        {
                            ParseTest(c, node);
                        }
                        break;
                    case "test_script": c.TestScripts = Scripts(node); c.TestMode = TestMode.Script; break;
                    case "before_test": c.BeforeTestScripts = Scripts(node); break;
                    case "after_test": c.AfterTestScripts = Scripts(node); break;
                    case "matrix":
                        // Every matrix list here is a list of variable mappings. A single mapping
                        // is accepted as a list of one group.
                        ForEach(node, (k, v) =>
                        {
                            if (k == "fast_finish") c.MatrixFastFinish = Bool(v);
                            else if (k == "allow_failures") c.MatrixAllowFailures = MatrixGroups(v);
                            else if (k == "exclude") c.MatrixExclude = MatrixGroups(v);
                            else if (k == "only") c.MatrixOnly = MatrixGroups(v);
                            else if (k == "except") c.MatrixExcept = MatrixGroups(v);
                        });
                        break;
                    case "deploy":
                        if (node is YamlScalarNode)
                        {
                            // A scalar toggles provider deployment. The list form fills
                            // Deployments but leaves DeployMode as it was.
                            c.DeployMode = Bool(node) ? DeployMode.Providers : DeployMode.None;
                        }
                        else
                        {
                            // Items wraps a lone mapping, so one deployment may be written without
                            // a list.
                            c.Deployments = Items(node).Select(ParseDeployment).ToList();
                        }
                        break;
                    case "deploy_script": c.DeployScripts = Scripts(node); c.DeployMode = DeployMode.Script; break;
                    case "before_deploy": c.BeforeDeployScripts = Scripts(node); break;
                    case "after_deploy": c.AfterDeployScripts = Scripts(node); break;
                    case "xamarin":
                        ForEach(node, (k, v) =>
                        {
                            // Email and password accept either plain text or a {secure: ...}
                            // mapping.
                            if (k == "email") c.XamarinEmail = Securable(v);
                            else if (k == "password") c.XamarinPassword = Securable(v);
                            else if (k == "android") c.XamarinRegisterAndroidProduct = Bool(v);
                            else if (k == "ios") c.XamarinRegisterIosProduct = Bool(v);
                        });
                        break;
                    case "artifacts":
                        // A plain string gives only a path. A mapping reads path, name and type,
                        // and any missing key leaves its field null.
                        c.Artifacts = Items(node).Select(a => a is YamlScalarNode
                            ? new ArtifactEntry { Path = Text(a) }
                            : new ArtifactEntry { Path = Text(Child(a, "path")), Name = Text(Child(a, "name")), Type = Text(Child(a, "type")) }).ToList();
                        break;
                    case "on_success": c.OnBuildSuccessScripts = Scripts(node); break;
                    case "on_failure": c.OnBuildErrorScripts = Scripts(node); break;
                    case "on_finish": c.OnBuildFinishScripts = Scripts(node); break;
                    // Each item must carry a provider key that names a known settings class, or
                    // ParseNotification throws.
                    case "notifications": c.Notifications = Items(node).Select(ParseNotification).ToList(); break;
                }
            }
            return c;
        }

        /// <summary>
        /// Accepts three shapes. A list is matrix groups only, with globals left alone. A mapping
        /// with global and/or matrix keys is split between the two. Any other mapping is all
        /// globals. For example, {global: {A: 1}, matrix: [{B: 2}, {B: 3}]} gives one global
        /// variable and two matrix groups.
        /// </summary>
        private static void ParseEnvironment(BuildConfigurationModel c, YamlNode node)
        {
            if (node is YamlSequenceNode)
            {
                c.EnvironmentVariablesMatrix = Items(node).Select(g => new EnvironmentVariablesGroup { Variables = Variables(g) }).ToList();
                return;
            }

            // An empty "environment:" value is not a mapping, so it throws here.
            var mapping = Mapping(node, "environment");
            // Once either key is present, every other key in this mapping is ignored. This also
            // means the flat form cannot define variables named global or matrix.
            if (mapping.Children.Keys.Any(k => Key(k) == "global" || Key(k) == "matrix"))
            {
                ForEach(mapping, (k, v) =>
                {
                    if (k == "global") c.EnvironmentVariables = Variables(v);
                    else if (k == "matrix") c.EnvironmentVariablesMatrix = Items(v).Select(g => new EnvironmentVariablesGroup { Variables = Variables(g) }).ToList();
                });
            }
            else
            {
                c.EnvironmentVariables = Variables(mapping);
            }
        }

        /// <summary>
        /// Only the listed keys are read and the rest are ignored. BuildMode is not changed here.
        /// </summary>
        private static void ParseBuild(BuildConfigurationModel c, YamlNode node)
        {
            ForEach(node, (k, v) =>
            {
                switch (k)
                {
                    case "project": c.MSBuildProjectFileName = Text(v); break;
                    case "parallel": c.MSBuildInParallel = Bool(v); break;
                    case "verbosity": c.MSBuildVerbosity = Text(v); break;
                    case "publish_wap": c.PackageWebApplicationProjects = Bool(v); break;
                    case "publish_wap_xcopy": c.PackageWebApplicationProjectsXCopy = Bool(v); break;
                    case "publish_wap_beanstalk": c.PackageWebApplicationProjectsBeanstalk = Bool(v); break;
                    case "publish_wap_octopus": c.PackageWebApplicationProjectsOctopus = Bool(v); break;
                    case "publish_azure_webjob": c.PackageAzureWebJobProjects = Bool(v); break;
                    case "publish_azure": c.PackageAzureCloudServiceProjects = Bool(v); break;
                    case "publish_nuget": c.PackageNuGetProjects = Bool(v); break;
                    case "publish_nuget_symbols": c.PackageNuGetSymbols = Bool(v); break;
                    case "use_snupkg_format": c.UseSnupkgFormat = Bool(v); break;
                    case "publish_aspnet_core": c.PackageAspNetCoreProjects = Bool(v); break;
                    case "publish_core_console": c.PackageDotnetConsoleProjects = Bool(v); break;
                    case "include_nuget_references": c.IncludeNuGetReferences = Bool(v); break;
                }
            });
        }

        private static void ParseTest(BuildConfigurationModel c, YamlNode node)
        {
            ForEach(node, (k, v) =>
            {
                if (k == "assemblies")
                {
                    if (v is YamlMappingNode)
                    {
                        // Only is read as Include and except as Exclude; any other key also counts
                        // as Include. If two keys appear, the later one replaces both the list and
                        // the mode.
                        ForEach(v, (mode, list) =>
                        {
                            c.TestAssemblies = Strings(list);
                            c.TestAssembliesMode = mode == "except" ? TestAssembliesMode.Exclude : TestAssembliesMode.Include;
                        });
                    }
                    else
                    {
                        // A plain list, or a single scalar wrapped by Items, means Include.
                        c.TestAssemblies = Strings(v);
                        c.TestAssembliesMode = TestAssembliesMode.Include;
                    }
                }
                else if (k == "categories")
                {
                    if (v is YamlMappingNode)
                    {
                        // Mode handling is the same as for assemblies, with the later key
                        // replacing the earlier one.
                        ForEach(v, (mode, list) =>
                        {
                            c.TestCategories = Strings(list);
                            c.TestCategoriesMode = mode == "except" ? TestCategoriesMode.Exclude : TestCategoriesMode.Include;
                        });
                    }
                    else if (Items(v).Any(i => i is YamlSequenceNode))
                    {
                        // a list of lists: one job for each group of categories
                        c.TestCategoriesMatrix = Items(v).Select(g => new TestCategoriesGroup { Categories = Strings(g) }).ToList();
                    }
                    else
                    {
                        // This is reached when no item is itself a list. In the matrix branch
                        // above, TestCategoriesMode is not set at all.
                        c.TestCategories = Strings(v);
                        c.TestCategoriesMode = TestCategoriesMode.Include;
                    }
                }
            });
        }

        /// <summary>
        /// Besides provider and on, every key is passed through untouched as a provider setting. A
        /// null-looking list item yields an empty deployment, while a non-empty scalar item throws
        /// in ForEach.
        /// </summary>
        private static DeploymentSettings ParseDeployment(YamlNode node)
        {
            var deployment = new DeploymentSettings();
            ForEach(node, (k, v) =>
            {
                if (k == "provider")
                {
                    deployment.Provider = Text(v);
                }
                else if (k == "on")
                {
                    // "branch" limits the deployment to branches; any other key to a value of
                    // that environment variable.
                    ForEach(v, (name, value) =>
                    {
                        if (name == "branch")
                        {
                            // Branch accepts one name or a list, and each name is appended in
                            // order.
                            foreach (var branch in Strings(value))
                            {
                                deployment.OnBranch.Add(branch);
                            }
                        }
                        else
                        {
                            // For example, "on: {env: prod}" adds a condition named env whose
                            // value is prod, which may also be written as {secure: ...}.
                            deployment.OnEnvironmentVariables.Add(new SecurableVariable { Name = name, Value = Securable(value) });
                        }
                    });
                }
                else
                {
                    // For example, "artifact: web" becomes a setting named artifact with value
                    // web. A list value throws, because Securable reads only scalars or {secure:
                    // ...}.
                    deployment.ProviderSettings.Add(new SecurableVariable { Name = k, Value = Securable(v) });
                }
            });
            return deployment;
        }

        private static NotificationEntry ParseNotification(YamlNode node)
        {
            // A missing provider key leaves this null, and the class lookup below then searches
            // for the bare suffix.
            var provider = Text(Child(node, "provider"));
            // Scans every type in the assembly that holds NotificationSettings for a concrete
            // subclass named after the provider, ignoring case. A provider "email" matches a class
            // named EmailNotificationSettings.
            var settingsType = typeof(NotificationSettings).Assembly.GetTypes().FirstOrDefault(t =>
                typeof(NotificationSettings).IsAssignableFrom(t) && !t.IsAbstract &&
                string.Equals(t.Name, provider + "NotificationSettings", StringComparison.OrdinalIgnoreCase));
            if (settingsType == null)
            {
                throw new FormatException($"Unknown notification provider \"{provider}\".");
            }

            // The matched class must have a public parameterless constructor for this call to
            // work.
            var settings = (NotificationSettings)Activator.CreateInstance(settingsType);
            ForEach(node, (k, v) =>
            {
                // on_build_success sets OnBuildSuccess, and so on: underscores are dropped and
                // case is ignored.
                var property = settingsType.GetProperties().FirstOrDefault(p => p.CanWrite &&
                    string.Equals(p.Name, k.Replace("_", ""), StringComparison.OrdinalIgnoreCase));
                // Keys that match no writable property are skipped, and so is provider, which was
                // already read.
                if (property == null || k == "provider")
                {
                    return;
                }

                // Only string, bool, int, int?, securable, string-list and variable-list
                // properties are filled. A key whose property has any other type is silently
                // ignored.
                var type = property.PropertyType;
                if (type == typeof(string)) property.SetValue(settings, Text(v));
                else if (type == typeof(bool)) property.SetValue(settings, Bool(v));
                else if (type == typeof(int) || type == typeof(int?)) property.SetValue(settings, Int(v));
                else if (type == typeof(SecurableValue)) property.SetValue(settings, Securable(v));
                else if (type == typeof(IList<StringValue>)) property.SetValue(settings, Strings(v));
                else if (type == typeof(IList<SecurableVariable>)) property.SetValue(settings, Variables(v));
            });
            return new NotificationEntry { Provider = provider, Settings = settings };
        }

        private static IList<MatrixVariablesGroup> MatrixGroups(YamlNode node)
        {
            // Each group is a mapping of variables, and a single mapping becomes one group.
            return Items(node).Select(g => new MatrixVariablesGroup { Variables = Variables(g) }).ToList();
        }

        private static IList<SecurableVariable> Variables(YamlNode node)
        {
            // A null-looking value gives an empty list rather than null. Any other non-mapping
            // value throws.
            if (IsNull(node))
            {
                return new List<SecurableVariable>();
            }
            return Mapping(node, "variables").Children
                .Select(e => new SecurableVariable { Name = Key(e.Key), Value = Securable(e.Value) })
                .ToList();
        }

        /// <summary>
        /// A plain value, or an encrypted one written as { secure: value }.
        /// </summary>
        private static SecurableValue Securable(YamlNode node)
        {
            // Only the secure key is read from the mapping, and other keys are ignored. A mapping
            // without it gives a null value still marked as encrypted. For example, {secure: abc}
            // gives Value "abc" with IsEncrypted true.
            if (node is YamlMappingNode)
            {
                return new SecurableValue { Value = Text(Child(node, "secure")), IsEncrypted = true };
            }
            return new SecurableValue { Value = Text(node) };
        }

        /// <summary>
        /// Script lines: "- cmd: ...", "- ps: ...", "- pwsh: ...", "- sh: ...", or a plain line
        /// run by the worker's default shell.
        /// </summary>
        private static IList<BuildScript> Scripts(YamlNode node)
        {
            return Items(node).Select(item =>
            {
                if (item is YamlMappingNode mapping)
                {
                    // Single throws InvalidOperationException, not FormatException, when the
                    // mapping is empty or has more than one entry.
                    var entry = mapping.Children.Single();
                    var language = Key(entry.Key);
                    if (language != ScriptLanguage.Cmd && language != ScriptLanguage.PowerShell &&
                        language != ScriptLanguage.PowerShellCore && language != ScriptLanguage.Bash)
                    {
                        throw new FormatException($"Unknown script language \"{language}\" at {item.Start}.");
                    }
                    return new BuildScript { Language = language, Script = Text(entry.Value) };
                }
                // A plain line leaves Language unset.
                return new BuildScript { Script = Text(item) };
            }).ToList();
        }

        private static IList<StringValue> Strings(YamlNode node)
        {
            // Each item must be a scalar. A nested list or mapping item throws in Text.
            return Items(node).Select(i => new StringValue { Value = Text(i) }).ToList();
        }

        private static IEnumerable<YamlNode> Items(YamlNode node)
        {
            // Null-looking nodes give no items, so callers get empty lists instead of null.
            if (IsNull(node))
            {
                return Enumerable.Empty<YamlNode>();
            }
            // Any non-list node, mapping included, is wrapped as a single item. So "a" gives [a]
            // and [a, b] gives [a, b].
            return node is YamlSequenceNode sequence ? sequence.Children : new[] { node };
        }

        private static void ForEach(YamlNode node, Action<string, YamlNode> action)
        {
            // An empty section is treated as having no settings rather than as an error.
            if (IsNull(node))
            {
                return;
            }
            // Any non-null node that is not a mapping throws. The message always says settings,
            // whatever section is being read.
            foreach (var entry in Mapping(node, "settings").Children)
            {
                action(Key(entry.Key), entry.Value);
            }
        }

        private static YamlNode Child(YamlNode node, string key)
        {
            // A missing key yields the default pair, whose Value is null, and Text turns that into
            // null. The key is reused as the label in the error message.
            return Mapping(node, key).Children.FirstOrDefault(e => Key(e.Key) == key).Value;
        }

        private static YamlMappingNode Mapping(YamlNode node, string what)
        {
            if (node is YamlMappingNode mapping)
            {
                return mapping;
            }
            throw new FormatException($"Expected a mapping of {what} at {node.Start}.");
        }

        private static bool IsNull(YamlNode node)
        {
            // Only unquoted scalars count as null, and the match is case-sensitive. So a quoted ""
            // or "null" stays a real string, and plain Null or NULL are kept as text.
            return node == null || (node is YamlScalarNode s && s.Style == YamlDotNet.Core.ScalarStyle.Plain && (s.Value == "" || s.Value == "~" || s.Value == "null"));
        }

        private static string Key(YamlNode node)
        {
            return Text(node);
        }

        private static string Text(YamlNode node)
        {
            // Null-looking scalars map to null, so an empty "version:" leaves the property null.
            if (node == null || IsNull(node))
            {
                return null;
            }
            if (node is YamlScalarNode scalar)
            {
                // The scalar's value is returned exactly as written, with no trimming or
                // conversion.
                return scalar.Value;
            }
            throw new FormatException($"Expected a value at {node.Start}.");
        }

        private static bool Bool(YamlNode node)
        {
            // Trims the text and lowercases it before matching, so "Yes" and " ON " both give
            // true.
            var text = Text(node)?.Trim().ToLowerInvariant();
            switch (text)
            {
                case "true": case "yes": case "on": case "y": return true;
                // A null or empty value counts as false, so "skip_tags:" with nothing after it is
                // the same as false.
                case "false": case "no": case "off": case "n": case null: return false;
            }
            // Any other word, such as "1" or "enabled", throws instead of guessing.
            throw new FormatException($"Expected true or false at {node.Start}, not \"{text}\".");
        }

        private static int? Int(YamlNode node)
        {
            // A null-looking value gives null, so an empty setting clears the property instead of
            // failing.
            var text = Text(node);
            if (text == null)
            {
                return null;
            }
            // TryParse allows surrounding whitespace and a sign but no decimals. So "3.0" throws,
            // as does a number outside the int range.
            if (int.TryParse(text, out int value))
            {
                return value;
            }
            throw new FormatException($"Expected a number at {node.Start}, not \"{text}\".");
        }
    }
}
