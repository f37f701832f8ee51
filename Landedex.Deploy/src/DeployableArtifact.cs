/*
 * Describes one deployable artifact by its file name, display name, size, URL and local path, with
 * an ArtifactType saying what kind of package it is.
 */
namespace Landedex.Deploy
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
        File,
        WebApplication
    }
    
    public class DeployableArtifact
    {
        public string FileName { get; set; }
        public string Name { get; set; }
        public ArtifactType Type { get; set; }
        public long Size { get; set; }
        public string Url { get; set; }
        public string LocalPath { get; set; }
    }
}
