/*
 * Docker build cloud settings: server URL, agent folder and extra docker arguments, a network
 * name, and named images mapped to docker image names.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class BuildCloudDockerSettings
    {
        public GeneralSettings General { get; set; }
        public NetworkingSettings Networking { get; set; }
        public List<Image> Images { get; set; } = new List<Image>();

        public class GeneralSettings
        {
            public string LandeDexUrl { get; set; }

            /// <summary>
            /// Host folder with the build agent, mounted into each container.
            /// </summary>
            public string BuildAgentDirectory { get; set; }

            public string CustomDockerArgs { get; set; }
        }

        public class NetworkingSettings
        {
            public string NetworkName { get; set; }
        }

        public class Image
        {
            /// <summary>
            /// Nothing in this type limits IsDefault to one image, so several images or none may
            /// carry it.
            /// </summary>
            public bool IsDefault { get; set; }
            public string Name { get; set; }
            public string DockerImageName { get; set; }
        }
    }
}
