/*
 * Locates the MSBuild entry file for a build and turns it into a list of VsProject descriptions.
 * The entry file is either a solution or project file named directly, or the single one found in a
 * folder. DiscoverProjects is the only public entry; it runs GetProjects, which hands a .sln to
 * ParseSolution or a single project file straight to ParseProject. ParseSolution drives MSBuild's
 * own non-public solution parser through reflection and passes each parsed entry back to
 * ParseProject, which reads the project XML and picks a type through a fixed order of checks. The
 * results, the solution defaults and the Visual Studio version stay in instance fields read
 * through the properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml.Linq;
using Landedex.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Infrastructure
{
    /// <summary>
    /// Holds the outcome of one discovery run; instances are only created inside DiscoverProjects,
    /// so the getter-only properties reflect what GetProjects and ParseSolution filled in.
    /// </summary>
    public class VsSolution
    {
        /// <summary>
        /// Compared in ParseProject against each entry of a project's ProjectTypeGuids; a match
        /// classifies the project as WebApplication before any other check runs.
        /// </summary>
        private static readonly Guid WapGuid = new Guid("349c5851-65df-11da-9384-00065b846f21");

        /// <summary>
        /// Replaced, not appended to, when a solution is parsed; for a single project file it holds
        /// exactly one entry.
        /// </summary>
        private IList<VsProject> projects;

        public IList<VsProject> Projects
        {
            get { return projects; }
        }

        /// <summary>
        /// Path of the .sln or project file that was chosen, whether it was named directly or found
        /// in a folder.
        /// </summary>
        private string msbuildFile;

        public string MSBuildFile
        {
            get { return msbuildFile; }
        }

        /// <summary>
        /// Set only by ParseSolution from the solution header; it stays null for a stand-alone
        /// project or for a header that matches none of the three recognised lines.
        /// </summary>
        private string visualStudioVersion;

        public string VisualStudioVersion
        {
            get { return visualStudioVersion; }
        }

        /// <summary>
        /// Filled from the solution parser after parsing, and a caller may overwrite it later
        /// through the setter; for a stand-alone project nothing here assigns it.
        /// </summary>
        private string defaultConfiguration;

        public string DefaultConfiguration
        {
            get { return defaultConfiguration; }
            set { defaultConfiguration = value; }
        }

        /// <summary>
        /// Filled the same way as the default configuration and equally open to overwrite.
        /// </summary>
        private string defaultPlatform;

        public string DefaultPlatform
        {
            get { return defaultPlatform; }
            set { defaultPlatform = value; }
        }

        /// <summary>
        /// Assembly-qualified names let Type.GetType load the MSBuild assembly by strong name; the
        /// version 12 names are tried first and the version 4 names are the fallback in both
        /// ParseSolution and ParseProject.
        /// </summary>
        private const string SolutionParserTypeName_MSBuild_12 = "Microsoft.Build.Construction.SolutionParser, Microsoft.Build, Version=12.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        private const string ProjectInSolutionTypeName_MSBuild_12 = "Microsoft.Build.Construction.ProjectInSolution, Microsoft.Build, Version=12.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        private const string SolutionParserTypeName_MSBuild_4 = "Microsoft.Build.Construction.SolutionParser, Microsoft.Build, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        private const string ProjectInSolutionTypeName_MSBuild_4 = "Microsoft.Build.Construction.ProjectInSolution, Microsoft.Build, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        /// <summary>
        /// Builds a fresh VsSolution for srcPath and projectPath. ParseSolution and ParseProject
        /// invoke MSBuild members through reflection, so an error raised inside those members
        /// surfaces as TargetInvocationException. Catching it here rethrows the inner exception, so
        /// callers see the underlying error type. Other exceptions pass through unchanged.
        /// </summary>
        public static VsSolution DiscoverProjects(string srcPath, string projectPath)
        {
            try
            {
                var solution = new VsSolution();

                solution.GetProjects(srcPath, projectPath);

                return solution;
            }
            catch (TargetInvocationException exception)
            {
                throw exception.InnerException;
            }
        }

        /// <summary>
        /// Resolves projectPath against srcPath and decides what to parse. A file is used as is,
        /// with .sln matched case-insensitively. A folder must hold exactly one candidate: solution
        /// files are searched in all subfolders, project files only at the top level. So one .sln
        /// in a subfolder with no root project is accepted, while one .sln anywhere plus one root
        /// .csproj is rejected as ambiguous. A path that is neither raises BuildException naming
        /// the unresolved projectPath.
        /// </summary>
        private void GetProjects(string srcPath, string projectPath)
        {
            // Reset first so a stand-alone project can be added directly; the solution branch
            // replaces the list instead.
            projects = new List<VsProject>();

            var absoluteProjectFilePath = FileSystemUtility.GetAbsolutePath(srcPath, projectPath);
            if (File.Exists(absoluteProjectFilePath))
            {
                // stand-alone project or solution file
                msbuildFile = absoluteProjectFilePath;
                if (Path.GetExtension(absoluteProjectFilePath).Equals(".sln", StringComparison.InvariantCultureIgnoreCase))
                {
                    projects = ParseSolution(absoluteProjectFilePath);
                }
                else
                {
                    // A null slnProject tells ParseProject to treat the path as the project file
                    // itself.
                    projects.Add(ParseProject(absoluteProjectFilePath, null));
                }
            }
            else if (Directory.Exists(absoluteProjectFilePath))
            {
                // use the solution or project file in the root of the repository
                var solutionFiles = Directory.GetFiles(absoluteProjectFilePath, "*.sln", SearchOption.AllDirectories);
                // The pattern matches any extension ending in proj, such as .csproj, .vbproj,
                // .wixproj or .ccproj, but only in the top folder.
                var projectFiles = Directory.GetFiles(absoluteProjectFilePath, "*.*proj");
                if (solutionFiles.Length == 1 && projectFiles.Length == 0)
                {
                    msbuildFile = FileSystemUtility.GetAbsolutePath(srcPath, solutionFiles[0]);
                    projects = ParseSolution(solutionFiles[0]);
                }
                else if (projectFiles.Length == 1 && solutionFiles.Length == 0)
                {
                    msbuildFile = FileSystemUtility.GetAbsolutePath(srcPath, projectFiles[0]);
                    projects.Add(ParseProject(projectFiles[0], null));
                }
                else if (solutionFiles.Length == 0 && projectFiles.Length == 0)
                {
                    // Reached only when both counts are zero; every other mix, such as two
                    // solutions or one solution plus one project, falls to the next branch.
                    throw new BuildException("The build phase is set to \"MSBuild\" mode (default), but no Visual Studio project or solution files were found in the root directory. If you are not building Visual Studio project switch build mode to \"Script\" and provide your custom build command.");
                }
                else
                {
                    throw new BuildException("Specify which project or solution file to use because the folder contains more than one project or solution file.");
                }
            }
            else
            {
                throw new BuildException(string.Format("Specified build project file or folder does not exist: \"{0}\"", projectPath));
            }
        }

        /// <summary>
        /// Reads the solution twice. The first pass reads it as plain text to pick up the Visual
        /// Studio version header. The second runs it through MSBuild's internal parser to get
        /// projects and defaults. The parser's constructor, its SolutionReader property, its
        /// ParseSolution method and the default-name methods are non-public, so they are reached by
        /// name. Each parsed entry goes through ParseProject with the solution folder as base.
        /// Solution folders come back null and are dropped from the result.
        /// </summary>
        private IList<VsProject> ParseSolution(string path)
        {
            using (var reader = new StreamReader(path))
            {
                string line = null;
                // Every line is checked, so when several header lines match, the last one wins; a
                // file with no match leaves the version unchanged.
                while ((line = reader.ReadLine()) != null)
                {
                    // find version of Visual Studio in solution file - used later to parse .wixproj files
                    if (line.Trim().Equals("# Visual Studio 2012", StringComparison.OrdinalIgnoreCase))
                    {
                        visualStudioVersion = "11.0";
                    }
                    else if (line.Trim().Equals("# Visual Studio 2013", StringComparison.OrdinalIgnoreCase))
                    {
                        visualStudioVersion = "12.0";
                    }
                    else if (line.Trim().Equals("# Visual Studio 14", StringComparison.OrdinalIgnoreCase))
                    {
                        visualStudioVersion = "14.0";
                    }
                }
            }

            // throwOnError false lets a missing MSBuild 12 assembly fall through to the version 4
            // lookup instead of throwing.
            var solutionParserType = Type.GetType(SolutionParserTypeName_MSBuild_12, throwOnError: false);
            if (solutionParserType == null)
            {
                // fall back to MSBuild 4
                solutionParserType = Type.GetType(SolutionParserTypeName_MSBuild_4, throwOnError: false);
                if (solutionParserType == null)
                {
                    // A plain Exception rather than BuildException, raised only when neither
                    // assembly supplies the parser type.
                    throw new Exception(string.Format("Cannot find neither \"{0}\" nor \"{1}\" types to parse solution file.", SolutionParserTypeName_MSBuild_12, SolutionParserTypeName_MSBuild_4));
                }
            }

            var solutionReaderProperty = ReflectionUtility.GetInternalProperty(solutionParserType, "SolutionReader");
            var projectsProperty = ReflectionUtility.GetInternalProperty(solutionParserType, "Projects");

            var parseSolutionMethod = ReflectionUtility.GetInternalMethod(solutionParserType, "ParseSolution", Type.EmptyTypes);

            // The parser's parameterless constructor is non-public, so it is looked up with
            // NonPublic instance binding and invoked with no arguments.
            var solutionParser = solutionParserType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null).Invoke(null);
            // A second reader is opened because the first pass consumed and disposed the earlier
            // one, and the parser must read from the start.
            using (var reader = new StreamReader(path))
            {
                // The reader must be assigned before ParseSolution is invoked, and parsing must
                // finish inside this using block because the reader is disposed when the block
                // ends.
                solutionReaderProperty.SetValue(solutionParser, reader);
                parseSolutionMethod.Invoke(solutionParser, null);
            }

            // These default names depend on the parse that has just run on this same parser
            // instance.
            defaultPlatform = (string)ReflectionUtility.GetInternalMethod(solutionParserType, "GetDefaultPlatformName", Type.EmptyTypes).Invoke(solutionParser, null);
            defaultConfiguration = (string)ReflectionUtility.GetInternalMethod(solutionParserType, "GetDefaultConfigurationName", Type.EmptyTypes).Invoke(solutionParser, null);

            var parsedProjects = new List<VsProject>();
            // Projects is read as an object array of MSBuild ProjectInSolution instances, which
            // ParseProject reads again through reflection.
            var slnProjects = ReflectionUtility.GetValue<object[]>(projectsProperty, solutionParser);

            // Relative project paths in a solution are resolved against the folder holding the
            // .sln, not against srcPath.
            var solutionDirectory = Path.GetDirectoryName(path);

            foreach (var slnProject in slnProjects)
            {
                var project = ParseProject(solutionDirectory, slnProject);
                if (project != null)
                {
                    parsedProjects.Add(project);
                }
            }

            return parsedProjects;
        }

        /// <summary>
        /// Target type for the ProjectType value read from each ProjectInSolution; ParseProject
        /// only compares it against SolutionFolder and WebProject.
        /// </summary>
        private enum SolutionProjectType
        {
            /// <summary>
            /// Value assigned if the project type GUID is unrecognized
            /// </summary>
            Unknown,
            KnownToBeMSBuildFormat,
            SolutionFolder,
            WebProject,
            WebDeploymentProject,
            EtpSubProject
        }

        /// <summary>
        /// Builds one VsProject either from a solution entry (slnProject set, path is the solution
        /// folder) or from a project file path (slnProject null). It then classifies by extension
        /// and XML content, and the first matching check decides. The order is: vdproj, web site,
        /// WapGuid, SDK-style .NET, .ccproj, .wixproj, web job, OutputType, then generic XML
        /// extensions. Test, cloud service and WiX projects come back as subclasses that carry
        /// copies of the fields gathered so far.
        /// </summary>
        private VsProject ParseProject(string path, object slnProject)
        {
            VsProject project = new VsProject();

            if (slnProject != null)
            {
                // The ProjectInSolution type is resolved for each entry, with the same version 12
                // then version 4 fallback used for the parser.
                var solutionProjectType = Type.GetType(ProjectInSolutionTypeName_MSBuild_12, throwOnError: false);
                if (solutionProjectType == null)
                {
                    // fall back to MSBuild 4
                    solutionProjectType = Type.GetType(ProjectInSolutionTypeName_MSBuild_4, throwOnError: false);
                    if (solutionProjectType == null)
                    {
                        throw new Exception(
                            string.Format("Cannot find neither \"{0}\" nor \"{1}\" types to parse solution project.", ProjectInSolutionTypeName_MSBuild_12,
                                          ProjectInSolutionTypeName_MSBuild_4));
                    }
                }

                var projectNameProperty = ReflectionUtility.GetInternalProperty(solutionProjectType, "ProjectName");
                var relativePathProperty = ReflectionUtility.GetInternalProperty(solutionProjectType, "RelativePath");
                var projectTypeProperty = ReflectionUtility.GetInternalProperty(solutionProjectType, "ProjectType");
                var aspNetConfigurationsProperty = ReflectionUtility.GetInternalProperty(solutionProjectType, "AspNetConfigurations");
                var projectConfigurationsProperty = ReflectionUtility.GetInternalProperty(solutionProjectType, "ProjectConfigurations");

                project.ProjectName = ReflectionUtility.GetValue<string>(projectNameProperty, slnProject);
                var projectType = ReflectionUtility.GetValue<SolutionProjectType>(projectTypeProperty, slnProject);
                var relativePath = ReflectionUtility.GetValue<string>(relativePathProperty, slnProject);

                // Solution folders have no project file; returning null is how ParseSolution knows
                // to skip them.
                if (projectType == SolutionProjectType.SolutionFolder)
                {
                    return null;
                }
                if (projectType == SolutionProjectType.WebProject)
                {
                    project.ProjectType = VsProjectType.WebSite;
                    Uri url;
                    if (Uri.TryCreate(relativePath, UriKind.Absolute, out url))
                    {
                        // website project
                        var aspNetConfigurations = ReflectionUtility.GetValue<Hashtable>(aspNetConfigurationsProperty, slnProject);
                        var firstConfig = aspNetConfigurations["Release"] ?? aspNetConfigurations["Debug"];

                        // aspNetPhysicalPath is a non-public field on the configuration object,
                        // read by name; its value replaces relativePath before the absolute path
                        // is built below.
                        relativePath = (string)firstConfig.GetType().GetField(
                            "aspNetPhysicalPath",
                            BindingFlags.Instance | BindingFlags.NonPublic).GetValue(firstConfig);
                    }
                }

                // get configuration details
                var projectConfigurations = ReflectionUtility.GetValue<object>(projectConfigurationsProperty, slnProject);
                // Each item is a key/value pair whose Key and Value are read through public
                // reflection, while the members of each value are non-public. Assigning by key
                // means a repeated key keeps the last entry.
                foreach (var item in (System.Collections.IEnumerable)projectConfigurations)
                {
                    var key = (string)item.GetType().GetProperty("Key").GetValue(item);
                    var value = item.GetType().GetProperty("Value").GetValue(item);
                    var includeInBuildProperty = ReflectionUtility.GetInternalProperty(value.GetType(), "IncludeInBuild");
                    var platformNameProperty = ReflectionUtility.GetInternalProperty(value.GetType(), "PlatformName");
                    var configurationNameProperty = ReflectionUtility.GetInternalProperty(value.GetType(), "ConfigurationName");
                    project.Configurations[key] = new VsProjectConfiguration
                    {
                        IncludeInBuild = ReflectionUtility.GetValue<bool>(includeInBuildProperty, value),
                        Platform = ReflectionUtility.GetValue<string>(platformNameProperty, value),
                        Configuration = ReflectionUtility.GetValue<string>(configurationNameProperty, value)
                    };
                }

                // Combines the solution folder with the relative or physical path; for a web site
                // this is the site folder, which is never opened as XML below.
                project.Path = FileSystemUtility.GetAbsolutePath(path, relativePath);
            }
            else
            {
                project.Path = path;
                // For example C:\src\App\App.csproj gives the name App.
                project.ProjectName = Path.GetFileNameWithoutExtension(path);
            }

            // Setup projects return right after their type is set, with no file check or XML
            // parse, so a missing .vdproj is not reported here.
            if (Path.GetExtension(project.Path).Equals(".vdproj", StringComparison.InvariantCultureIgnoreCase))
            {
                project.ProjectType = VsProjectType.Vdproj;
                return project;
            }

            // skip if project type is VsProjectType.WebSite
            if (project.ProjectType != VsProjectType.WebSite)
            {
                // parse project type from .csproj/.vbproj
                if (!File.Exists(project.Path))
                {
                    // Only projects that reach XML parsing must exist on disk; web sites and
                    // .vdproj files skip this check.
                    throw new BuildException(string.Format("Solution project file \"{0}\" cannot be found.", Path.GetFileName(project.Path)));
                }

                XDocument document;
                try
                {
                    // Any read or XML error is wrapped in BuildException with the file name,
                    // keeping the original as the inner exception.
                    document = XDocument.Parse(File.ReadAllText(project.Path));
                }
                catch (Exception exception)
                {
                    throw new BuildException(
                        string.Format("Project file \"{0}\" is not a valid MSBuild project file which must be an XML.", Path.GetFileName(project.Path)),
                        exception);
                }

                // Takes the first ProjectGuid inside a top-level PropertyGroup and strips its
                // braces; with none present the result is the empty Guid. These queries qualify
                // names through GetName, so they only match elements in the MSBuild 2003
                // namespace. A file without that namespace yields no GUID, no type GUIDs and no
                // OutputType here.
                project.ProjectGuid = document.Root
                                              .Elements(GetName("PropertyGroup"))
                                              .Select(propertyGroup => new
                                              {
                                                  PropertyGroup = propertyGroup,
                                                  Guid = propertyGroup.Element(GetName("ProjectGuid"))
                                              })
                                              .Where(a => a.Guid != null)
                                              .Select(a => new Guid(a.Guid.Value.Trim('{', '}')))
                                              .FirstOrDefault();

                // WAP projects GUIDs:
                // after "{349c5851-65df-11da-9384-00065b846f21}" follows the language project type GUID
                var projectTypeGuids = document.Root
                                               .Elements(GetName("PropertyGroup"))
                                               .Select(propertyGroup => new
                                               {
                                                   PropertyGroup = propertyGroup,
                                                   ProjectTypeGuids = propertyGroup.Element(GetName("ProjectTypeGuids"))
                                               })
                                               .Where(a => a.ProjectTypeGuids != null)
                                               .SelectMany(a => a.ProjectTypeGuids.Value.Split(';'), (a, guid) => new Guid(guid.Trim('{', '}')));

                // First OutputType value from a namespaced PropertyGroup, or null when absent;
                // null matches none of the Exe, WinExe and Library comparisons further down.
                var projectOutputType = document.Root
                                                .Elements(GetName("PropertyGroup"))
                                                .Select(propertyGroup => new
                                                {
                                                    PropertyGroup = propertyGroup,
                                                    ProjectOutputType = propertyGroup.Element(GetName("OutputType"))
                                                })
                                                .Where(a => a.ProjectOutputType != null)
                                                .Select(a => a.ProjectOutputType.Value)
                                                .FirstOrDefault();

                // Only direct Import children of the root in the MSBuild namespace; IsDotnetCore
                // and the web job check both search these for target file names.
                var imports = document.Root.Elements(GetName("Import"));

                // Decided before classification because the SDK-style branch and
                // RefersWebJobsPublish both depend on it; the package flag is only computed for
                // such projects.
                project.DotnetСsproj = IsDotnetCore(project, document, imports);
                if (project.DotnetСsproj)
                {
                    project.DotnetNuGetPackage = IsDotNetNuGetPackage(document);
                }

                // resolve project type
                if (projectTypeGuids.Contains(WapGuid))
                {
                    // The type GUID list is split on semicolons and first enumerated by the
                    // Contains call, so a value like {A};{B} gives two Guids. An entry that is not
                    // a GUID makes that enumeration throw a FormatException.
                    project.ProjectType = VsProjectType.WebApplication;
                }
                else if (project.DotnetСsproj)
                {
                    // Within the SDK-style branch the test check runs first, then console, then
                    // ASP.NET Core. So a project with OutputType Exe and a Microsoft.AspNetCore
                    // reference is classed as a console application. If none match, ProjectType
                    // keeps the value the new VsProject started with.
                    if (IsDotNetTest(document))
                    {
                        // A new object replaces project, so every field set earlier must be copied
                        // here or it is lost; runner and logger are read from the same package
                        // references.
                        project = new DotnetCoreTestProject()
                        {
                            ProjectType = VsProjectType.DotnetCoreTest,
                            OutputPath = project.OutputPath,
                            Path = project.Path,
                            ProjectGuid = project.ProjectGuid,
                            ProjectName = project.ProjectName,
                            Configurations = project.Configurations,
                            DotnetСsproj = project.DotnetСsproj,
                            DotnetNuGetPackage = project.DotnetNuGetPackage,
                            TestRunner = GetTestRunner(document),
                            TestLogger = GetTestLogger(document)
                        };
                    }
                    else if (IsDotNetConsoleApp(document))
                    {
                        project.ProjectType = VsProjectType.DotnetConsoleApplication;
                    }
                    else if (IsAspNetCoreApp(document))
                    {
                        project.ProjectType = VsProjectType.AspNetCoreApplication;
                    }
                }
                else if (Path.GetExtension(project.Path).Equals(".ccproj", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Role project GUIDs come from every ProjectReference at any depth that has a
                    // Project child, with braces stripped; references without one are skipped.
                    project = new AzureCloudServiceProject
                    {
                        ProjectType = VsProjectType.AzureCloudService,
                        OutputPath = project.OutputPath,
                        Path = project.Path,
                        ProjectGuid = project.ProjectGuid,
                        ProjectName = project.ProjectName,
                        RoleProjectGuids = document.Root
                                    .Descendants(GetName("ProjectReference"))
                                    .Select(projectReference => new
                                    {
                                        ProjectReference = projectReference,
                                        ProjectGuid = projectReference.Element(GetName("Project"))
                                    })
                                    .Where(a => a.ProjectGuid != null)
                                    .Select(a => new Guid(a.ProjectGuid.Value.Trim('{', '}')))
                                    .ToList(),
                        Configurations = project.Configurations
                    };
                }
                else if (Path.GetExtension(project.Path).Equals(".wixproj", StringComparison.InvariantCultureIgnoreCase))
                {
                    // look for <OutputName> tag
                    var projectOutputName = document.Root
                                                    .Elements(GetName("PropertyGroup"))
                                                    .Select(propertyGroup => new
                                                    {
                                                        PropertyGroup = propertyGroup,
                                                        ProjectOutputName = propertyGroup.Element(GetName("OutputName"))
                                                    })
                                                    .Where(a => a.ProjectOutputName != null)
                                                    .Select(a => a.ProjectOutputName.Value)
                                                    .FirstOrDefault();

                    // OutputName is the first namespaced OutputName value, or null if absent; the
                    // OutputType read earlier is carried into the WiX project too.
                    project = new WixProject
                    {
                        ProjectType = VsProjectType.Wix,
                        OutputName = projectOutputName,
                        OutputPath = project.OutputPath,
                        OutputType = projectOutputType,
                        Path = project.Path,
                        ProjectGuid = project.ProjectGuid,
                        ProjectName = project.ProjectName,
                        Configurations = project.Configurations
                    };
                }
                // SDK WebJob
                else if ((imports != null && (imports.Where(t => !(t.Attribute("Project").Value.IndexOf("webjobs.targets", StringComparison.OrdinalIgnoreCase) == -1)).Any()
                ||
                imports.Where(t => !(t.Attribute("Project").Value.IndexOf("Microsoft.Web.WebJobs.Publish.targets", StringComparison.OrdinalIgnoreCase) == -1)).Any()))
                || RefersWebJobsPublish(document, project.DotnetСsproj))
                {
                    // Reached when an Import's Project path contains webjobs.targets or
                    // Microsoft.Web.WebJobs.Publish.targets, ignoring case, or when a package
                    // reference names the WebJobs publish package. Because this runs before the
                    // OutputType checks, a web job with OutputType Exe is not classed as a console
                    // application.
                    project.ProjectType = VsProjectType.SdkWebJob;
                }
                else if ("Exe".Equals(projectOutputType, StringComparison.OrdinalIgnoreCase))
                {
                    // These OutputType comparisons ignore case, so exe or EXE also match.
                    project.ProjectType = VsProjectType.ConsoleApplication;
                }
                else if ("WinExe".Equals(projectOutputType, StringComparison.OrdinalIgnoreCase))
                {
                    project.ProjectType = VsProjectType.WindowsApplication;
                }
                else if ("Library".Equals(projectOutputType, StringComparison.OrdinalIgnoreCase))
                {
                    project.ProjectType = VsProjectType.ClassLibrary;
                }
                else if (new[] { ".props", ".xml", ".fsproj" }.Any(s => Path.GetExtension(project.Path).Equals(s, StringComparison.InvariantCultureIgnoreCase)))
                {
                    // Last fallback for files with no recognised OutputType; the extension is
                    // compared without regard to case.
                    project.ProjectType = VsProjectType.GenericXml;
                }
                else
                {
                    project.ProjectType = VsProjectType.Unknown;
                }
            }

            return project;
        }

        /// <summary>
        /// Looks at every PackageReference under any ItemGroup without a namespace, so it sees
        /// SDK-style files. An Include containing Microsoft.AspNetCore anywhere, such as
        /// Microsoft.AspNetCore.App, counts, compared case-insensitively.
        /// </summary>
        private bool IsAspNetCoreApp(XDocument document)
        {
            var referenceItems = document.Descendants("ItemGroup").Descendants("PackageReference");
            if (referenceItems.Any())
            {
                if (referenceItems
                 .Where(r => r.Attribute("Include") != null && !(r.Attribute("Include").Value.IndexOf("Microsoft.AspNetCore", StringComparison.OrdinalIgnoreCase) == -1))
                 .Any())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the first OutputType under any non-namespaced PropertyGroup counts, so a later Exe
        /// after an earlier Library value is ignored.
        /// </summary>
        private bool IsDotNetConsoleApp(XDocument document)
        {
            if (document.Descendants("PropertyGroup").Descendants("OutputType").Any() 
                && document.Descendants("PropertyGroup").Descendants("OutputType").FirstOrDefault().Value.Equals("Exe", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Treats a file as SDK-style .NET only when every condition holds: a .csproj extension and
        /// some Project element with an Sdk attribute. It must also have no namespaced root Project
        /// with ToolsVersion and no Import of Microsoft.Common.props, Microsoft.CSharp.targets or
        /// Microsoft.TestTools.targets. Finally it needs a TargetFramework or TargetFrameworks
        /// element and no TargetFrameworkVersion. The first failing condition returns false.
        /// </summary>
        private bool IsDotnetCore(VsProject project, XDocument document, IEnumerable<XElement> imports)
        {
            if (Path.GetExtension(project.Path).Equals(".csproj", StringComparison.InvariantCultureIgnoreCase))
            {
                // Descendants without a namespace means an Sdk attribute on a namespaced Project
                // element is not seen.
                if (document.Descendants("Project").Where(t => t.Attribute("Sdk") != null).Any())
                {
                    if (!document.Elements(GetName("Project")).Where(t => t.Attribute("ToolsVersion") != null).Any())
                    {
                        if (!imports.Where(t => !(t.Attribute("Project").Value.IndexOf("Microsoft.Common.props", StringComparison.OrdinalIgnoreCase) == -1)).Any())
                        {
                            if (!imports.Where(t => !(t.Attribute("Project").Value.IndexOf("Microsoft.CSharp.targets", StringComparison.OrdinalIgnoreCase) == -1)).Any())
                            {
                                if (!imports.Where(t => !(t.Attribute("Project").Value.IndexOf("Microsoft.TestTools.targets", StringComparison.OrdinalIgnoreCase) == -1)).Any())
                                {
                                    if (document.Descendants("TargetFramework").Any() || document.Descendants("TargetFrameworks").Any())
                                    {
                                        if (!document.Descendants("TargetFrameworkVersion").Any())
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An IsPackable value that parses as a boolean decides outright, so IsPackable false
        /// returns false even when package metadata is present. When it is missing or not plain
        /// true or false, any listed property under a PropertyGroup makes the project count as a
        /// package. Since AssemblyName and Version are on the list, a project that only sets
        /// AssemblyName counts as one.
        /// </summary>
        private bool IsDotNetNuGetPackage(XDocument document)
        {
            bool res = false;
            if (document.Descendants("PropertyGroup").Descendants("IsPackable").Any() && 
                 bool.TryParse(value: document.Descendants("PropertyGroup").Descendants("IsPackable").FirstOrDefault().Value, result: out res))
            {
                return res;
            }

            string[] attributes = new string[]{
                "AssemblyName",
                "PackageVersion",
                "PackageVersionPrefix",
                "PackageVersionSuffix",
                "Authors",
                "Title",
                "Description",
                "Copyright",
                "PackageRequireLicenseAcceptance",
                "PackageLicenseUrl",
                "PackageProjectUrl",
                "PackageIconUrl",
                "PackageTags",
                "PackageReleaseNotes",
                "RepositoryUrl",
                "RepositoryType",
                "Version"
            };

            // Stops at the first property found; the order of the list does not change the result.
            foreach(string attribute in attributes)
            {
                if (document.Descendants("PropertyGroup").Descendants(attribute).Any())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A reference whose Include contains Microsoft.NET.Test.Sdk, ignoring case, marks a test
        /// project, which ParseProject checks before console or ASP.NET Core.
        /// </summary>
        private bool IsDotNetTest(XDocument document)
        {
            var referenceItems = document.Descendants("ItemGroup").Descendants("PackageReference");
            if (referenceItems.Any())
            {
                if (referenceItems
                 .Where(r => r.Attribute("Include") != null && !(r.Attribute("Include").Value.IndexOf("Microsoft.NET.Test.Sdk", StringComparison.OrdinalIgnoreCase) == -1))
                 .Any())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Classic files keep package references directly under top-level ItemGroups in the MSBuild
        /// namespace, so they are queried through GetName. SDK-style files have no namespace and
        /// are searched at any depth. A match is any Include containing
        /// Microsoft.Web.WebJobs.Publish, ignoring case.
        /// </summary>
        private bool RefersWebJobsPublish(XDocument document, bool dotnetСsproj)
        {
            IEnumerable<XElement> referenceItems = null;

            if (dotnetСsproj)
            {
                referenceItems = document.Descendants("ItemGroup").Descendants("PackageReference");
            }
            else
            {
                referenceItems = document.Root.Elements(GetName("ItemGroup")).Elements(GetName("PackageReference"));
            }


            if (referenceItems.Any())
            {
                if (referenceItems
                 .Where(r => r.Attribute("Include") != null && !(r.Attribute("Include").Value.IndexOf("Microsoft.Web.WebJobs.Publish", StringComparison.OrdinalIgnoreCase) == -1))
                 .Any())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the logger name when any reference Include contains Landedex.TestLogger,
        /// ignoring case, and an empty string otherwise; the result is stored on the test project.
        /// </summary>
        private string GetTestLogger(XDocument document)
        {
            var referenceItems = document.Descendants("ItemGroup").Descendants("PackageReference");
            if (referenceItems.Any())
            {
                if (referenceItems.Where(r => r.Attribute("Include") != null && !(r.Attribute("Include").Value.IndexOf("Landedex.TestLogger", StringComparison.OrdinalIgnoreCase) == -1)).Any())
                {
                    return "Landedex.TestLogger";
                }
            }

            return "";
        }

        /// <summary>
        /// Checks MSTest, then xUnit, then NUnit, and the first pair found wins, so a project with
        /// both MSTest packages and xUnit gets MSTest. Matches are case-insensitive substrings, so
        /// one reference can satisfy both halves of a pair. A lone xunit.runner.visualstudio
        /// reference contains xunit and yields Xunit, and a lone NUnit3TestAdapter contains NUnit
        /// and yields NUnit. With no references the result is Unknown.
        /// </summary>
        private DotnetCoreTestRunner GetTestRunner(XDocument document)
        {
            var referenceItems = document.Descendants("ItemGroup").Descendants("PackageReference");
            if (referenceItems.Any())
            {
                if (referenceItems.Where(r => r.Attribute("Include") != null && !(r.Attribute("Include").Value.IndexOf("MSTest.TestAdapter", StringComparison.OrdinalIgnoreCase) == -1)).Any() &&
                    referenceItems.Where(r => r.Attribute("Include") != null && !(r.Attribute("Include").Value.IndexOf("MSTest.TestFramework", StringComparison.OrdinalIgnoreCase) == -1)).Any())
                {
                    return DotnetCoreTestRunner.MSTest;
                }
            }

            if (referenceItems.Any())
            {
                if (referenceItems.Where(r => r.Attribute("Include") != null && !(r.Attribute("Include").Value.IndexOf("xunit", StringComparison.OrdinalIgnoreCase) == -1)).Any() &&
                    referenceItems.Where(r => r.Attribute("Include") != null && !(r.Attribute("Include").Value.IndexOf("xunit.runner.visualstudio", StringComparison.OrdinalIgnoreCase) == -1)).Any())
                {
                    return DotnetCoreTestRunner.Xunit;
                }
            }

            if (referenceItems.Any())
            {
                if (referenceItems.Where(r => r.Attribute("Include") != null && !(r.Attribute("Include").Value.IndexOf("NUnit", StringComparison.OrdinalIgnoreCase) == -1)).Any() &&
                    referenceItems.Where(r => r.Attribute("Include") != null && !(r.Attribute("Include").Value.IndexOf("NUnit3TestAdapter", StringComparison.OrdinalIgnoreCase) == -1)).Any())
                {
                    return DotnetCoreTestRunner.NUnit;
                }
            }

            return DotnetCoreTestRunner.Unknown;
        }

        /// <summary>
        /// Qualifies element names with the MSBuild 2003 namespace used by classic project files;
        /// names built here never match elements that have no namespace.
        /// </summary>
        private XName GetName(string name)
        {
            return XName.Get(name, "http://schemas.microsoft.com/developer/msbuild/2003");
        }
    }

}
