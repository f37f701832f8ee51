/*
 * Google Compute Engine settings for a build cloud: service account and project, zone, machine
 * size and tags, network and external IP choice, and images given by snapshot or image name with a
 * disk size.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class BuildCloudGceSettings
    {
        public GoogleAccountSettings GoogleAccount { get; set; }
        public VmConfigurationSettings VmConfiguration { get; set; }
        public NetworkingSettings Networking { get; set; }

        public List<Image> Images { get; set; } = new List<Image>();

        public class GoogleAccountSettings
        {
            public string ServiceAccountEmail { get; set; }

            /// <summary>
            /// The certificate is held as Base64 text, as in the Google settings for artifact
            /// storage and build cache.
            /// </summary>
            public string ServiceAccountCertificateBase64 { get; set; }

            public string ProjectName { get; set; }
        }

        public class VmConfigurationSettings
        {
            public string ZoneName { get; set; }

            public string SizeName { get; set; }

            public string Tags { get; set; }
        }

        public class NetworkingSettings
        {
            public string NetworkName { get; set; }

            public bool AssignExternalIP { get; set; }
        }

        public class Image
        {
            public string Name { get; set; }

            public string SnapshotOrImage { get; set; }

            public int SizeGB { get; set; }
        }
    }
}
