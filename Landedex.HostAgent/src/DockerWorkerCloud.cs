using System.Linq;
using Landedex.HostAgent.Docker;
using Landedex.Models;

namespace Landedex.HostAgent
{
    /// <summary>
    /// "Docker" cloud: WorkersCapacity workers, each starting a Docker container with the build agent
    /// process for the job it receives.
    /// </summary>
    public class DockerWorkerCloud : WorkerCloudBase<Worker>, IWorkerCloud
    {
        public BuildCloudDockerSettings DockerSettings { get; private set; }

        public void Configure(BuildCloudConfigurationModel config)
        {
            Configuration = config;
            DockerSettings = GetCloudSettings<BuildCloudDockerSettings>(config) ?? new BuildCloudDockerSettings();
        }

        /// <summary>
        /// The Docker image of the named cloud image, or of the default image when the name is
        /// empty or unknown.
        /// </summary>
        public string GetImagePath(string imageName)
        {
            var image = DockerSettings.Images.FirstOrDefault(i => string.Equals(i.Name, imageName, System.StringComparison.OrdinalIgnoreCase))
                ?? DockerSettings.Images.FirstOrDefault(i => i.IsDefault);
            return image != null ? image.DockerImageName : null;
        }

        protected override Worker CreateWorker(int index)
        {
            return new Worker(this, GetWorkerName(Configuration, index));
        }
    }
}
