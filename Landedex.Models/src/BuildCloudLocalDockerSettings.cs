/*
 * Local Docker settings: extra docker arguments and named images. Unlike BuildCloudDockerSettings,
 * it has no URL, agent folder, network or default flag.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class BuildCloudLocalDockerSettings
    {
        public GeneralSettings General { get; set; }
        public List<Image> Images { get; set; } = new List<Image>();

        public class GeneralSettings
        {
            public string CustomDockerArgs { get; set; }
        }

        public class Image
        {
            public string Name { get; set; }
            public string DockerImageName { get; set; }
        }
    }
}
