/*
 * Holds a build's whole configuration as settable properties, grouped by stage: version and branch
 * filters, skip rules, cloning and environment, build, test, deploy, image bake, Xamarin, matrix,
 * artifacts and notifications. The only logic is the constructor. It gives every list property an
 * empty list and sets default version templates and mode strings. Strings and SecurableValues that
 * it does not name stay null, and bools that it does not name stay false.
 * EnvironmentVariablesGroup and MatrixVariablesGroup wrap lists of SecurableVariable for the
 * matrix properties, and they also start empty.
 */
using System;
using System.Collections.Generic;

namespace Landedex.BuildAgent.Models
{
    public class BuildConfigurationModel
    {
        #region Landedex.yml configuration properties

        #region Build scripts

        #region Version

        /// <summary>
        /// The constructor sets no default here, so this stays null until configured, unlike the
        /// assembly and csproj version formats.
        /// </summary>
        public string VersionFormat { get; set; }
        public bool DoNotIncrementBuildNumberOnPullRequests { get; set; }
        public IList<BuildScript> HotFixScripts { get; set; }
        public IList<BuildScript> InitScripts { get; set; }

        #endregion

        #region Branches

        /// <summary>
        /// Inside this class the simple name BranchesMode means this string property, not the
        /// BranchesMode constants class. The constructor leaves it null.
        /// </summary>
        public string BranchesMode { get; set; }
        public IList<StringValue> IncludeBranches { get; set; }
        public IList<StringValue> ExcludeBranches { get; set; }

        #endregion

        #region Skip

        public bool SkipTags { get; set; }
        public bool SkipNonTags { get; set; }

        public bool SkipBranchWithPullRequests { get; set; }

        /// <summary>
        /// The Skip and Only message and author filters are single strings that stay null by
        /// default. The matching file filters are lists that start empty.
        /// </summary>
        public string SkipCommitsMessage { get; set; }
        public string SkipCommitsAuthor { get; set; }
        public IList<StringValue> SkipCommitsFiles { get; set; }

        public string OnlyCommitsMessage { get; set; }
        public string OnlyCommitsAuthor { get; set; }
        public IList<StringValue> OnlyCommitsFiles { get; set; }

        #endregion

        public IList<BuildScript> CloneScripts { get; set; }

        public IList<BuildScript> OnBuildSuccessScripts { get; set; }
        public IList<BuildScript> OnBuildErrorScripts { get; set; }
        public IList<BuildScript> OnBuildFinishScripts { get; set; }

        /// <summary>
        /// Defaults to false, yet the AssemblyInfo file pattern and the three formats below still
        /// get default values while patching is off.
        /// </summary>
        public bool PatchAssemblyInfo { get; set; }
        public string AssemblyInfoFile { get; set; }
        public string AssemblyVersionFormat { get; set; }
        public string AssemblyFileVersionFormat { get; set; }
        public string AssemblyInformationalVersionFormat { get; set; }

        /// <summary>
        /// Defaults to false, while the csproj file pattern and all six csproj formats still get
        /// default values.
        /// </summary>
        public bool PatchDotnetCsproj { get; set; }
        public string DotnetCsprojFile { get; set; }
        public string DotnetCsprojVersionFormat { get; set; }
        public string DotnetCsprojVersionPrefixFormat { get; set; }
        public string DotnetCsprojPackageVersionFormat { get; set; }
        public string DotnetCsprojAssemblyVersionFormat { get; set; }
        public string DotnetCsprojFileVersionFormat { get; set; }
        public string DotnetCsprojInformationalVersionFormat { get; set; }

        #endregion

        #region Build worker image

        /// <summary>
        /// Nullable, so null marks "not given". The constructor leaves it null.
        /// </summary>
        public int? MaxJobs { get; set; }
        public IList<StringValue> BuildCloud { get; set; }
        /// <summary>
        /// Shares its name with the OperatingSystem constants class in this namespace. Inside this
        /// class the simple name means this list property.
        /// </summary>
        public IList<StringValue> OperatingSystem { get; set; }

        public IList<StringValue> Services { get; set; }

        public IList<StringValue> Stacks { get; set; }

        #endregion

        #region Environment

        public bool CloneDisabled { get; set; }
        public string CloneFolder { get; set; }
        public bool ShallowClone { get; set; }
        public bool ForceHttpsClone { get; set; }
        /// <summary>
        /// Nullable and left null by the constructor, so an unset depth is distinct from zero.
        /// </summary>
        public int? CloneDepth { get; set; }

        public IList<SecurableVariable> EnvironmentVariables { get; set; }

        /// <summary>
        /// Each EnvironmentVariablesGroup holds one set of variables. The outer list starts empty.
        /// </summary>
        public IList<EnvironmentVariablesGroup> EnvironmentVariablesMatrix { get; set; }

        public IList<BuildScript> InstallScripts { get; set; }

        public IList<HostEntry> HostsEntries { get; set; }

        public IList<StringValue> CacheEntries { get; set; }

        /// <summary>
        /// These four NuGet flags are not set in the constructor, and neither are the clone flags
        /// above. They keep the bool default of false.
        /// </summary>
        public bool ConfigureNuGetProjectSource { get; set; }
        public bool ConfigureNuGetAccountSource { get; set; }
        public bool DisableNuGetPublishOnPullRequests { get; set; }
        public bool DisableNuGetPublishForOctopusPackages { get; set; }

        #endregion

        #region Build

        /// <summary>
        /// A plain string, so any value is accepted. The constructor sets it to the
        /// BuildMode.MSBuild constant, "msbuild".
        /// </summary>
        public string BuildMode { get; set; }

        public IList<StringValue> Platform { get; set; }
        public IList<StringValue> Configuration { get; set; }

        /// <summary>
        /// The project or solution file to build. Wildcards are supported
        /// </summary>
        public string MSBuildProjectFileName { get; set; }

        /// <summary>
        /// Enables or disables packaging of all web website or web service projects (type "Web
        /// Application  in Visual Studio)
        /// </summary>
        public bool PackageWebApplicationProjects { get; set; }

        /// <summary>
        /// Enables or disables packaging of all web website or web service projects build by
        /// xcopy
        /// </summary>
        public bool PackageWebApplicationProjectsXCopy { get; set; }

        /// <summary>
        /// Enables or disables packaging of all web website or web service projects in a
        /// zip package that can be deploy to AWS Beanstalk
        /// </summary>
        public bool PackageWebApplicationProjectsBeanstalk { get; set; }

        /// <summary>
        /// Enables or disables packaging of all web website or web service projects in a
        /// nuget package for Octopus Deploy
        /// </summary>
        public bool PackageWebApplicationProjectsOctopus { get; set; }

        /// <summary>
        /// Enables or disables packaging of all azure web job projects
        /// </summary>
        public bool PackageAzureWebJobProjects { get; set; }

        /// <summary>
        /// Enables or disables packaging of all azure cloug service projects
        /// </summary>
        public bool PackageAzureCloudServiceProjects { get; set; }

        /// <summary>
        /// Enables or disables packaging of NuGet projects (in the form of solution packages,
        /// each containing a single NuGet project)
        /// </summary>
        public bool PackageNuGetProjects { get; set; }

        public bool PackageNuGetSymbols { get; set; }

        public bool UseSnupkgFormat { get; set; }

        /// <summary>
        /// Enables or disables packaging of ASP.NET Core web projects (type
        /// "Microsoft.NET.Web.Sdk"  in *.csproj)
        /// </summary>
        public bool PackageAspNetCoreProjects { get; set; }

        /// <summary>
        /// Enables or disables packaging of .NET Core console projects (type
        /// "Microsoft.NET.Sdk" and OutputType is Exe in *.csproj)
        /// </summary>
        public bool PackageDotnetConsoleProjects { get; set; }

        /// <summary>
        /// Not set in the constructor, so false by default. The same holds for MSBuildInParallel,
        /// PackageAspNetCoreProjects and PackageDotnetConsoleProjects.
        /// </summary>
        public bool IncludeNuGetReferences { get; set; }

        public bool MSBuildInParallel { get; set; }

        /// <summary>
        /// q[quiet], m[minimal], n[normal], d[detailed], and diag[diagnostic].
        /// </summary>
        public string MSBuildVerbosity { get; set; }

        public IList<BuildScript> BuildScripts { get; set; }
        public IList<BuildScript> BeforeBuildScripts { get; set; }
        public IList<BuildScript> BeforePackageScripts { get; set; }
        public IList<BuildScript> AfterBuildScripts { get; set; }

        #endregion

        #region Test

        /// <summary>
        /// auto, script, none. Deffault is auto
        /// </summary>
        public string TestMode { get; set; }

        public IList<StringValue> TestAssemblies { get; set; }

        /// <summary>
        /// exclude, include
        /// </summary>
        public string TestCategoriesMode { get; set; }

        /// <summary>
        /// exclude, include
        /// </summary>
        public string TestAssembliesMode { get; set; }

        public IList<StringValue> TestCategories { get; set; }
        /// <summary>
        /// Each TestCategoriesGroup holds one set of category names. The outer list starts empty,
        /// and so does TestCategories.
        /// </summary>
        public IList<TestCategoriesGroup> TestCategoriesMatrix { get; set; }

        public IList<BuildScript> TestScripts { get; set; }
        public IList<BuildScript> BeforeTestScripts { get; set; }
        public IList<BuildScript> AfterTestScripts { get; set; }

        #endregion

        #region Deploy

        /// <summary>
        /// A plain string that the constructor sets to "providers". Nothing here checks the value
        /// against the DeployMode constants.
        /// </summary>
        public string DeployMode { get; set; }
        public IList<DeploymentSettings> Deployments { get; set; }
        public IList<BuildScript> DeployScripts { get; set; }
        public IList<BuildScript> BeforeDeployScripts { get; set; }
        public IList<BuildScript> AfterDeployScripts { get; set; }

        #endregion

        #region Image bake

        public IList<BuildScript> OnImageBakeScripts { get; set; }

        #endregion

        #region Xamarin

        /// <summary>
        /// The constructor does not create these SecurableValue properties, so both stay null until
        /// set.
        /// </summary>
        public SecurableValue XamarinEmail { get; set; }
        public SecurableValue XamarinPassword { get; set; }
        public bool XamarinRegisterAndroidProduct { get; set; }
        public bool XamarinRegisterIosProduct { get; set; }

        #endregion

        #region Matrix

        /// <summary>
        /// Left at false by the constructor.
        /// </summary>
        public bool MatrixFastFinish { get; set; }
        /// <summary>
        /// All four matrix lists of MatrixVariablesGroup start empty, and each group's own
        /// Variables list also starts empty.
        /// </summary>
        public IList<MatrixVariablesGroup> MatrixAllowFailures { get; set; }
        public IList<MatrixVariablesGroup> MatrixExclude { get; set; }
        public IList<MatrixVariablesGroup> MatrixOnly { get; set; }
        public IList<MatrixVariablesGroup> MatrixExcept { get; set; }

        #endregion

        #region Artifacts

        /// <summary>
        /// Artifact path, name, and type.
        /// Type can be webdeployPackage, zip, file, nuget, or java
        /// </summary>
        public IList<ArtifactEntry> Artifacts { get; set; }

        #endregion

        #region Notifications

        /// <summary>
        /// Each entry's Settings is serialized with its concrete type, as set out in
        /// NotificationEntry.
        /// </summary>
        public IList<NotificationEntry> Notifications { get; set; }

        #endregion

        #endregion

        /// <summary>
        /// Gives every list property a new empty list and sets the version templates and the three
        /// mode strings. The setters still accept null, so the lists are only certain to be
        /// non-null right after construction.
        /// </summary>
        public BuildConfigurationModel()
        {
            HotFixScripts = new List<BuildScript>();

            InitScripts = new List<BuildScript>();
            
            IncludeBranches = new List<StringValue>();
            ExcludeBranches = new List<StringValue>();
            
            SkipCommitsFiles = new List<StringValue>();
            OnlyCommitsFiles = new List<StringValue>();
            
            PatchAssemblyInfo = false;
            AssemblyInfoFile = "AssemblyInfo.*";
            // All three assembly formats default to the same "{version}" template text.
            AssemblyVersionFormat = "{version}";
            AssemblyFileVersionFormat = "{version}";
            AssemblyInformationalVersionFormat = "{version}";
            
            PatchDotnetCsproj = false;
            // The C# literal "**\\*.csproj" holds the text **\*.csproj, with a single backslash in
            // it.
            DotnetCsprojFile = "**\\*.csproj";
            // All six csproj formats default to the same "{version}" template text as the assembly
            // formats.
            DotnetCsprojVersionFormat = "{version}";
            DotnetCsprojVersionPrefixFormat = "{version}";
            DotnetCsprojPackageVersionFormat = "{version}";
            DotnetCsprojAssemblyVersionFormat = "{version}";
            DotnetCsprojFileVersionFormat = "{version}";
            DotnetCsprojInformationalVersionFormat = "{version}";

            OnBuildSuccessScripts = new List<BuildScript>();
            OnBuildErrorScripts = new List<BuildScript>();
            OnBuildFinishScripts = new List<BuildScript>();

            CloneScripts = new List<BuildScript>();

            BuildCloud = new List<StringValue>();
            OperatingSystem = new List<StringValue>();

            Services = new List<StringValue>();
            Stacks = new List<StringValue>();

            EnvironmentVariables = new List<SecurableVariable>();
            EnvironmentVariablesMatrix = new List<EnvironmentVariablesGroup>();
            InstallScripts = new List<BuildScript>();
            HostsEntries = new List<HostEntry>();
            CacheEntries = new List<StringValue>();
            
            // Qualified with Models. because inside this class BuildMode means the string
            // property. Unqualified, BuildMode.MSBuild would look for MSBuild on string and would
            // not compile.
            BuildMode = Models.BuildMode.MSBuild;
            Platform = new List<StringValue>();
            Configuration = new List<StringValue>();

            // These nine packaging flags are set to false explicitly, which matches the bool
            // default, so the lines change nothing but make the defaults visible.
            PackageWebApplicationProjects = false;
            PackageWebApplicationProjectsXCopy = false;
            PackageWebApplicationProjectsBeanstalk = false;
            PackageWebApplicationProjectsOctopus = false;
            PackageAzureWebJobProjects = false;
            PackageAzureCloudServiceProjects = false;
            PackageNuGetProjects = false;
            PackageNuGetSymbols = false;
            UseSnupkgFormat = false;

            BuildScripts = new List<BuildScript>();
            BeforeBuildScripts = new List<BuildScript>();
            BeforePackageScripts = new List<BuildScript>();
            AfterBuildScripts = new List<BuildScript>();

            // Qualified with Models. for the same reason as BuildMode, since TestMode here means
            // the string property. The default is "auto".
            TestMode = Models.TestMode.Auto;
            TestAssemblies = new List<StringValue>();
            TestCategories = new List<StringValue>();
            TestCategoriesMatrix = new List<TestCategoriesGroup>();
            TestScripts = new List<BuildScript>();
            BeforeTestScripts = new List<BuildScript>();
            AfterTestScripts = new List<BuildScript>();

            // Qualified with Models. because DeployMode here means the string property. The
            // default is "providers".
            DeployMode = Models.DeployMode.Providers;
            Deployments = new List<DeploymentSettings>();
            DeployScripts = new List<BuildScript>();
            BeforeDeployScripts = new List<BuildScript>();
            AfterDeployScripts = new List<BuildScript>();

            OnImageBakeScripts = new List<BuildScript>();

            MatrixAllowFailures = new List<MatrixVariablesGroup>();
            MatrixExclude = new List<MatrixVariablesGroup>();
            MatrixOnly = new List<MatrixVariablesGroup>();
            MatrixExcept = new List<MatrixVariablesGroup>();
            Artifacts = new List<ArtifactEntry>();
            Notifications = new List<NotificationEntry>();
        }
    }

    /// <summary>
    /// One element of EnvironmentVariablesMatrix. The constructor starts Variables empty so it can
    /// be iterated at once.
    /// </summary>
    public class EnvironmentVariablesGroup
    {
        public IList<SecurableVariable> Variables { get; set; }

        public EnvironmentVariablesGroup()
        {
            Variables = new List<SecurableVariable>();
        }
    }

    /// <summary>
    /// The same shape as EnvironmentVariablesGroup, used as the element type of the four Matrix
    /// lists.
    /// </summary>
    public class MatrixVariablesGroup
    {
        public IList<SecurableVariable> Variables { get; set; }

        public MatrixVariablesGroup()
        {
            Variables = new List<SecurableVariable>();
        }
    }
}
