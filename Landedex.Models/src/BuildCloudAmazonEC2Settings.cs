/*
 * Amazon EC2 settings for a build cloud, split into account credentials, VM configuration,
 * networking and a list of named images, each mapped to an image id.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class BuildCloudAmazonEC2Settings
    {
        public AwsAccountSettings AwsAccount { get; set; }
        public VmConfigurationSettings VmConfiguration { get; set; }
        public NetworkingSettings Networking { get; set; }
        /// <summary>
        /// Starts as an empty list so a new instance can be appended to at once. Assigning null
        /// through the setter is still possible.
        /// </summary>
        public List<Image> Images { get; set; } = new List<Image>();

        public class AwsAccountSettings
        {
            public string AccessKeyId { get; set; }

            public string SecretAccessKey { get; set; }

            public string AssumeRoleArn { get; set; }
        }

        public class VmConfigurationSettings
        {
            public string Region { get; set; }

            public string SecurityGroupId { get; set; }

            public string InstanceSize { get; set; }

            public string KeyPairName { get; set; }
        }

        public class NetworkingSettings
        {
            public string SubnetId { get; set; }

            public bool AssignPublicIPAddress { get; set; }
        }

        public class Image
        {
            public string Name { get; set; }
            public string ImageId { get; set; }
        }
    }
}
