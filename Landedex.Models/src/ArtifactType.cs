/*
 * Enumerates the kinds of build artifact, with Auto listed alongside the concrete package and file
 * types.
 */
namespace Landedex.Models
{
    public enum ArtifactType
    {
        Auto,
        WebDeployPackage,
        ElasticBeanstalkPackage,
        OctopusPackage,
        NuGetPackage,
        AzureCloudService,
        AzureCloudServiceConfig,
        SsdtPackage,
        Zip,
        File
    }
}
