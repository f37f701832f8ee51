namespace Landedex.Models
{
    /// <summary>
    /// Project artifact (build output) type.
    /// </summary>
    public class ProjectArtifactType
    {
        /// <summary>
        /// Web Application
        /// </summary>
        public const string WebApplication = "WebApplication";

        /// <summary>
        /// Windows Application
        /// </summary>
        public const string WindowsApplication = "WindowsApplication";

        /// <summary>
        /// Web Deploy Package
        /// </summary>
        public const string WebDeployPackage = "WebDeployPackage";

        /// <summary>
        /// ElasticBeanstalk Package
        /// </summary>
        public const string ElasticBeanstalkPackage = "ElasticBeanstalkPackage";

        /// <summary>
        /// Octopus Package
        /// </summary>
        public const string OctopusPackage = "OctopusPackage";

        /// <summary>
        /// NuGet Package
        /// </summary>
        public const string NuGetPackage = "NuGetPackage";

        /// <summary>
        /// Azure Cloud Service
        /// </summary>
        public const string AzureCloudService = "AzureCloudService";

        /// <summary>
        /// Azure Cloud Service Config
        /// </summary>
        public const string AzureCloudServiceConfig = "AzureCloudServiceConfig";

        /// <summary>
        /// SSDT package
        /// </summary>
        public const string SsdtPackage = "SsdtPackage";

        /// <summary>
        /// Zip
        /// </summary>
        public const string Zip = "Zip";

        /// <summary>
        /// File
        /// </summary>
        public const string File = "File";
    }
}
