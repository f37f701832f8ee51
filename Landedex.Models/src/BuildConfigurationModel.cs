using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Build configuration
    /// </summary>
    public partial class BuildConfigurationModel
    {
        /// <summary>
        /// Build version format
        /// </summary>
        [NonMergeable]
        public string VersionFormat { get; set; }

        /// <summary>
        /// Disables incrementing build number when a pull request 
        /// is created or new commits are added to it.
        /// </summary>
        [NonMergeable]
        public bool DoNotIncrementBuildNumberOnPullRequests { get; set; }

        /// <summary>
        /// Hotfix scripts
        /// </summary>
        public IList<BuildScript> HotFixScripts { get; set; }

        /// <summary>
        /// Init scripts
        /// </summary>
        public IList<BuildScript> InitScripts { get; set; }

        /// <summary>
        /// Branch filter mode
        /// </summary>
        public string BranchesMode { get; set; }

        /// <summary>
        /// Whitelisted build branches
        /// </summary>
        public IList<StringValue> IncludeBranches { get; set; }
        
        /// <summary>
        /// Blacklisted build branches
        /// </summary>
        public IList<StringValue> ExcludeBranches { get; set; }
        
        /// <summary>
        /// Specifies whether to skip tagged commits
        /// </summary>
        public bool SkipTags { get; set; }
        
        /// <summary>
        /// Specifies whether to build tagged commits only
        /// </summary>
        public bool SkipNonTags { get; set; }
        
        /// <summary>
        /// Skips building pushed commits to branches which have open pull requests
        /// </summary>
        public bool SkipBranchWithPullRequests { get; set; }
        
        /// <summary>
        /// Commit message filter for skipping commits
        /// </summary>
        public string SkipCommitsMessage { get; set; }
        
        /// <summary>
        /// Commit author filter for skipping commits
        /// </summary>
        public string SkipCommitsAuthor { get; set; }
        
        /// <summary>
        /// Commit files filter for skipping commits
        /// </summary>
        public IList<StringValue> SkipCommitsFiles { get; set; }
        
        /// <summary>
        /// Commit message filter for building commits
        /// </summary>
        public string OnlyCommitsMessage { get; set; }
        
        /// <summary>
        /// Commit author filter for building commits
        /// </summary>
        public string OnlyCommitsAuthor { get; set; }
        
        /// <summary>
        /// Commit files filter for building commits
        /// </summary>
        public IList<StringValue> OnlyCommitsFiles { get; set; }

        /// <summary>
        /// Clone scripts
        /// </summary>
        public IList<BuildScript> CloneScripts { get; set; }

        /// <summary>
        /// Run scripts after successful build finish
        /// </summary>
        public IList<BuildScript> OnBuildSuccessScripts { get; set; }

        /// <summary>
        /// Run scripts if build fails
        /// </summary>
        public IList<BuildScript> OnBuildErrorScripts { get; set; }
        
        /// <summary>
        /// Run scripts after build finish (both after fail or success build)
        /// </summary>
        public IList<BuildScript> OnBuildFinishScripts { get; set; }
        
        /// <summary>
        /// Automatically patch AssemblyInfo on each build.
        /// </summary>
        public bool PatchAssemblyInfo { get; set; }
        
        /// <summary>
        /// Pattern to find the AssemblyInfo files
        /// </summary>
        /// <value>AssemblyInfo.*</value>
        public string AssemblyInfoFile { get; set; }
        
        /// <summary>
        /// Format of the assembly version
        /// </summary>
        /// <value>{version}</value>
        public string AssemblyVersionFormat { get; set; }
        
        /// <summary>
        /// Format of the assembly file version
        /// </summary>
        /// <value>{version}</value>
        public string AssemblyFileVersionFormat { get; set; }
        
        /// <summary>
        /// Format of the assembly informational version
        /// </summary>
        /// <value>{version}</value>
        public string AssemblyInformationalVersionFormat { get; set; }
        
        /// <summary>
        /// Enables patching .NET Core csproj files with the DotnetCsproj pattern and formats below.
        /// The constructor sets it to false.
        /// </summary>
        public bool PatchDotnetCsproj { get; set; }
        
        /// <summary>
        /// Pattern to find .NET Core csproj files
        /// </summary>
        public string DotnetCsprojFile { get; set; }
        
        /// <summary>
        /// Format of the Version node in csproj files
        /// </summary>
        public string DotnetCsprojVersionFormat { get; set; }
        
        /// <summary>
        /// Format of the VersionPrefix node in csproj files
        /// </summary>
        public string DotnetCsprojVersionPrefixFormat { get; set; }
        
        /// <summary>
        /// Format of the PackageVersion node in csproj files
        /// </summary>
        public string DotnetCsprojPackageVersionFormat { get; set; }
        
        /// <summary>
        /// Format of the AssemblyVersion node in csproj files
        /// </summary>
        public string DotnetCsprojAssemblyVersionFormat { get; set; }
        
        /// <summary>
        /// Format of the FileVersion node in csproj files
        /// </summary>
        public string DotnetCsprojFileVersionFormat { get; set; }
        
        /// <summary>
        /// Format of the InformationalVersion node in csproj files
        /// </summary>
        public string DotnetCsprojInformationalVersionFormat { get; set; }
        
        /// <summary>
        /// Maximum number of concurrent jobs
        /// </summary>
        public int? MaxJobs { get; set; }
        
        /// <summary>
        /// Build clouds
        /// </summary>
        [NonMergeable]
        public IList<StringValue> BuildCloud { get; set; }
        
        /// <summary>
        /// Operating systems of build workers
        /// </summary>
        [NonMergeable]
        public IList<StringValue> OperatingSystem { get; set; }
        
        /// <summary>
        /// Services to start on the build worker
        /// </summary>
        public IList<StringValue> Services { get; set; }
        
        /// <summary>
        /// Build environment stacks
        /// </summary>
        [NonMergeable]
        public IList<StringValue> Stacks { get; set; }
        
        /// <summary>
        /// Disables cloning of the repository
        /// </summary>
        public bool CloneDisabled { get; set; }
        
        /// <summary>
        /// Path the repository will be cloned to
        /// </summary>
        public string CloneFolder { get; set; }
        
        /// <summary>
        /// Creates shallow clone of the repository
        /// </summary>
        public bool ShallowClone { get; set; }
        
        /// <summary>
        /// Pulls repository through https even if SSH url is provided
        /// </summary>
        public bool ForceHttpsClone { get; set; }
        
        /// <summary>
        /// Clone depth for Git repositories
        /// </summary>
        public int? CloneDepth { get; set; }
        
        /// <summary>
        /// Global environment variables
        /// </summary>
        [NonMergeable]
        public IList<SecurableVariable> EnvironmentVariables { get; set; }
        
        /// <summary>
        /// Environment variables matrix
        /// </summary>
        [NonMergeable]
        public IList<EnvironmentVariablesGroup> EnvironmentVariablesMatrix { get; set; }
        
        /// <summary>
        /// Install scripts
        /// </summary>
        public IList<BuildScript> InstallScripts { get; set; }
        
        /// <summary>
        /// Entries to add to the hosts file
        /// </summary>
        public IList<HostEntry> HostsEntries { get; set; }
        
        /// <summary>
        /// Build cache entries
        /// </summary>
        public IList<StringValue> CacheEntries { get; set; }
        
        /// <summary>
        /// Set NuGet project feed in build environment.
        /// </summary>
        [NonMergeable]
        public bool ConfigureNuGetProjectSource { get; set; }
    
        /// <summary>
        /// Set NuGet account feed in build environment.
        /// </summary>
        [NonMergeable]
        public bool ConfigureNuGetAccountSource { get; set; }
        
        /// <summary>
        /// Disable publishing NuGet packages on pull request builds.
        /// </summary>
        [NonMergeable]
        public bool DisableNuGetPublishOnPullRequests { get; set; }
    
        /// <summary>
        /// Disable publishing NuGet packages from Octopus packaging step.
        /// </summary>
        [NonMergeable]
        public bool DisableNuGetPublishForOctopusPackages { get; set; }
        
        /// <summary>
        /// Build mode
        /// </summary>
        public string BuildMode { get; set; }
        
        /// <summary>
        /// Target platforms
        /// </summary>
        [NonMergeable]
        public IList<StringValue> Platform { get; set; }
        
        /// <summary>
        /// Build configurations such as Debug, Release, etc.
        /// </summary>
        [NonMergeable]
        public IList<StringValue> Configuration { get; set; }
        
        /// <summary>
        /// Project or solution file to build
        /// </summary>
        public string MSBuildProjectFileName { get; set; }
        
        /// <summary>
        /// Package web application projects
        /// </summary>
        public bool PackageWebApplicationProjects { get; set; }
        
        /// <summary>
        /// Package web application projects in the XCopy layout
        /// </summary>
        public bool PackageWebApplicationProjectsXCopy { get; set; }
        
        /// <summary>
        /// Package web application projects for AWS Elastic Beanstalk
        /// </summary>
        public bool PackageWebApplicationProjectsBeanstalk { get; set; }
        
        /// <summary>
        /// Package web application projects for Octopus
        /// </summary>
        public bool PackageWebApplicationProjectsOctopus { get; set; }
        
        /// <summary>
        /// Choose whether to produce the Azure WebJob package
        /// </summary>
        public bool PackageAzureWebJobProjects { get; set; }
    
        /// <summary>
        /// Choose whether to produce the Azure Cloud Service package
        /// </summary>
        public bool PackageAzureCloudServiceProjects { get; set; }
        
        /// <summary>
        /// Choose whether to produce NuGet packages
        /// </summary>
        public bool PackageNuGetProjects { get; set; }
        
        /// <summary>
        /// Choose whether to produce NuGet symbol packages
        /// </summary>
        public bool PackageNuGetSymbols { get; set; }
        
        /// <summary>
        /// Use snupkg format for symbol packages
        /// </summary>
        public bool UseSnupkgFormat { get; set; }
        
        /// <summary>
        /// Package ASP.NET Core projects
        /// </summary>
        public bool PackageAspNetCoreProjects { get; set; }
        
        /// <summary>
        /// Package .NET Core console projects
        /// </summary>
        public bool PackageDotnetConsoleProjects { get; set; }
        
        /// <summary>
        /// Include NuGet references when packaging projects
        /// </summary>
        public bool IncludeNuGetReferences { get; set; }
        
        /// <summary>
        /// Enables MSBuild parallel builds
        /// </summary>
        public bool MSBuildInParallel { get; set; }
        
        /// <summary>
        /// MSBuild verbosity
        /// </summary>
        public string MSBuildVerbosity { get; set; }
        
        /// <summary>
        /// Build scripts
        /// </summary>
        public IList<BuildScript> BuildScripts { get; set; }
        
        /// <summary>
        /// Run scripts before the build started.
        /// </summary>
        public IList<BuildScript> BeforeBuildScripts { get; set; }
        
        /// <summary>
        /// Run scripts before packaging.
        /// </summary>
        public IList<BuildScript> BeforePackageScripts { get; set; }
        
        /// <summary>
        /// Run scripts after build finished.
        /// </summary>
        public IList<BuildScript> AfterBuildScripts { get; set; }
        
        /// <summary>
        /// Test mode
        /// </summary>
        public string TestMode { get; set; }
        
        /// <summary>
        /// Test assemblies
        /// </summary>
        public IList<StringValue> TestAssemblies { get; set; }
        
        /// <summary>
        /// Test categories mode
        /// </summary>
        public string TestCategoriesMode { get; set; }
        
        /// <summary>
        /// Test assemblies mode
        /// </summary>
        public string TestAssembliesMode { get; set; }
        
        /// <summary>
        /// Test categories
        /// </summary>
        public IList<StringValue> TestCategories { get; set; }

        /// <summary>
        /// Test categories matrix
        /// </summary>
        [NonMergeable]
        public IList<TestCategoriesGroup> TestCategoriesMatrix { get; set; }
        
        /// <summary>
        /// Stop the build as soon as one of matrix jobs fails
        /// </summary>
        [NonMergeable]
        public bool MatrixFastFinish { get; set; }
        
        /// <summary>
        /// Each entry is a group of matrix variables. The constructor starts this list and the
        /// three below empty.
        /// </summary>
        [NonMergeable]
        public IList<MatrixVariablesGroup> MatrixAllowFailures { get; set; }
        
        /// <summary>
        /// Group of matrix variables; empty by default.
        /// </summary>
        [NonMergeable]
        public IList<MatrixVariablesGroup> MatrixExclude { get; set; }
        
        /// <summary>
        /// Group of matrix variables; empty by default.
        /// </summary>
        [NonMergeable]
        public IList<MatrixVariablesGroup> MatrixOnly { get; set; }
        
        /// <summary>
        /// Group of matrix variables; empty by default.
        /// </summary>
        [NonMergeable]
        public IList<MatrixVariablesGroup> MatrixExcept { get; set; }
        
        /// <summary>
        /// Test scripts
        /// </summary>
        public IList<BuildScript> TestScripts { get; set; }
        
        /// <summary>
        /// Run scripts before tests.
        /// </summary>
        public IList<BuildScript> BeforeTestScripts { get; set; }
              
        /// <summary>
        /// Run scripts after tests.
        /// </summary>
        public IList<BuildScript> AfterTestScripts { get; set; }
        
        /// <summary>
        /// Deploy mode
        /// </summary>
        public string DeployMode { get; set; }
        
        /// <summary>
        /// Deployment settings
        /// </summary>
        public IList<DeploymentSettings> Deployments { get; set; }
        
        /// <summary>
        /// Deployment scripts
        /// </summary>
        public IList<BuildScript> DeployScripts { get; set; }
        
        /// <summary>
        /// Run scripts before deployment
        /// </summary>
        public IList<BuildScript> BeforeDeployScripts { get; set; }
        
        /// <summary>
        /// Run scripts after deployment
        /// </summary>
        public IList<BuildScript> AfterDeployScripts { get; set; }
        
        /// <summary>
        /// Email address used to access your Xamarin account for licensing
        /// </summary>
        public SecurableValue XamarinEmail { get; set; }
        
        /// <summary>
        /// Password used to access your Xamarin account for licensing
        /// </summary>
        public SecurableValue XamarinPassword { get; set; }
        
        /// <summary>
        /// Registers an Android product in your Xamarin account at the beginning of the build.
        /// </summary>
        public bool XamarinRegisterAndroidProduct { get; set; }
        
        /// <summary>
        /// Registers an iOS product in your Xamarin account at the beginning of the build.
        /// </summary>
        public bool XamarinRegisterIosProduct { get; set; }
        
        /// <summary>
        /// Artifacts to collect
        /// </summary>
        public IList<ArtifactEntry> Artifacts { get; set; }
        
        /// <summary>
        /// Notifications settings
        /// </summary>
        [NonMergeable]
        public IList<NotificationEntry> Notifications { get; set; }

        /// <summary>
        /// Every list property is created empty here, so callers can add to any list without a null
        /// check. String settings not assigned below stay null: VersionFormat, BranchesMode, the
        /// commit message and author filters, CloneFolder, MSBuildProjectFileName,
        /// MSBuildVerbosity, TestCategoriesMode and TestAssembliesMode. XamarinEmail,
        /// XamarinPassword, MaxJobs and CloneDepth also stay null.
        /// </summary>
        public BuildConfigurationModel()
        {
            // Script and service lists start empty rather than null, so iterating them on a fresh
            // configuration runs nothing.
            HotFixScripts = new List<BuildScript>();
            Services = new List<StringValue>();
            InitScripts = new List<BuildScript>();
            // Both branch lists start empty. BranchesMode stays null until a mode such as
            // BranchesMode.Include is assigned.
            IncludeBranches = new List<StringValue>();
            ExcludeBranches = new List<StringValue>();
            // The commit file filters start empty. Their message and author counterparts stay null
            // instead.
            SkipCommitsFiles = new List<StringValue>();
            OnlyCommitsFiles = new List<StringValue>();
            // Global variables start empty. Each SecurableVariable added later needs a Name and
            // Value, as its Required attributes state.
            EnvironmentVariables = new List<SecurableVariable>();
            InstallScripts = new List<BuildScript>();
            HostsEntries = new List<HostEntry>();
            CacheEntries = new List<StringValue>();
            // AssemblyInfo patching is off by default. The pattern and formats set next are ready
            // defaults for when it is turned on.
            PatchAssemblyInfo = false;
            // Glob for AssemblyInfo with any extension, for example AssemblyInfo.cs or
            // AssemblyInfo.vb.
            AssemblyInfoFile = "AssemblyInfo.*";
            // Every version format defaults to the bare {version} placeholder, so with build
            // version 1.2.3 the patched value would be 1.2.3.
            AssemblyVersionFormat = "{version}";
            AssemblyFileVersionFormat = "{version}";
            AssemblyInformationalVersionFormat = "{version}";
            // Csproj patching is off by default, like AssemblyInfo patching above.
            PatchDotnetCsproj = false;
            // The stored value is **\*.csproj, a recursive glob that matches a .csproj at any
            // depth, for example src\App\App.csproj.
            DotnetCsprojFile = "**\\*.csproj";
            // Each csproj node format is the bare {version} placeholder, the same as the
            // AssemblyInfo formats.
            DotnetCsprojVersionFormat = "{version}";
            DotnetCsprojVersionPrefixFormat = "{version}";
            DotnetCsprojPackageVersionFormat = "{version}";
            DotnetCsprojAssemblyVersionFormat = "{version}";
            DotnetCsprojFileVersionFormat = "{version}";
            DotnetCsprojInformationalVersionFormat = "{version}";
            // The success, error and finish script lists start empty, so nothing runs after a
            // build unless scripts are added.
            OnBuildSuccessScripts = new List<BuildScript>();
            OnBuildErrorScripts = new List<BuildScript>();
            OnBuildFinishScripts = new List<BuildScript>();
            CloneScripts = new List<BuildScript>();
            // Cloud, operating system and stack lists start empty rather than holding any default
            // entry.
            BuildCloud = new List<StringValue>();
            OperatingSystem = new List<StringValue>();
            Stacks = new List<StringValue>();
            // The matrix starts empty, so no variable groups are defined until entries are added.
            EnvironmentVariablesMatrix = new List<EnvironmentVariablesGroup>();
            // Qualified with Models. because this class's own BuildMode property hides the
            // BuildMode constants class. The default is "msbuild".
            BuildMode = Models.BuildMode.MSBuild;
            Platform = new List<StringValue>();
            // Platform and Configuration start empty rather than holding values such as Debug or
            // Release.
            Configuration = new List<StringValue>();
            // Every packaging switch is explicitly false, so a fresh configuration produces no
            // packages.
            PackageWebApplicationProjects = false;
            PackageWebApplicationProjectsXCopy = false;
            PackageWebApplicationProjectsBeanstalk = false;
            PackageWebApplicationProjectsOctopus = false;
            PackageAzureWebJobProjects = false;
            PackageAzureCloudServiceProjects = false;
            PackageNuGetProjects = false;
            PackageNuGetSymbols = false;
            UseSnupkgFormat = false;
            // The build phase script lists start empty.
            BuildScripts = new List<BuildScript>();
            BeforeBuildScripts = new List<BuildScript>();
            BeforePackageScripts = new List<BuildScript>();
            AfterBuildScripts = new List<BuildScript>();
            // Qualified with Models. because the TestMode property hides the TestMode constants
            // class. The default is "auto".
            TestMode = Models.TestMode.Auto;
            // The test assembly and category lists start empty. Their mode strings stay null.
            TestAssemblies = new List<StringValue>();
            TestCategories = new List<StringValue>();
            TestCategoriesMatrix = new List<TestCategoriesGroup>();
            TestScripts = new List<BuildScript>();
            BeforeTestScripts = new List<BuildScript>();
            AfterTestScripts = new List<BuildScript>();
            // Qualified with Models. because the DeployMode property hides the DeployMode
            // constants class. The default is "providers".
            DeployMode = Models.DeployMode.Providers;
            // Deployments and all deploy script lists start empty.
            Deployments = new List<DeploymentSettings>();
            DeployScripts = new List<BuildScript>();
            BeforeDeployScripts = new List<BuildScript>();
            AfterDeployScripts = new List<BuildScript>();
            // The four matrix filter lists start empty, so no variable groups are listed for them
            // by default.
            MatrixAllowFailures = new List<MatrixVariablesGroup>();
            MatrixExclude = new List<MatrixVariablesGroup>();
            MatrixOnly = new List<MatrixVariablesGroup>();
            MatrixExcept = new List<MatrixVariablesGroup>();
            // Artifacts and Notifications start empty, so no artifacts are collected and no
            // notifications are configured by default.
            Artifacts = new List<ArtifactEntry>();
            Notifications = new List<NotificationEntry>();
        }
    }
}
