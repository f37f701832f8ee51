/*
 * Azure settings for a build cloud: service principal credentials, VM and disk storage placement,
 * and networking with an optional load balancer. It also holds VM deletion retry values and named
 * images that point at a VHD path or an image.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class BuildCloudAzureSettings
    {
        public AzureAccountSettings AzureAccount { get; set; }
        public VmConfigurationSettings VmConfiguration { get; set; }
        public NetworkingSettings Networking { get; set; }
        /// <summary>
        /// Both deletion values are nullable, so null, unlike 0, records that no value was given.
        /// No unit is stated for VmDeletionInterval.
        /// </summary>
        public int? VmDeletionAttempts { get; set; }
        public int? VmDeletionInterval { get; set; }
        /// <summary>
        /// Initialized empty so images can be added to a fresh instance without a null check.
        /// </summary>
        public List<Image> Images { get; set; } = new List<Image>();

        public class AzureAccountSettings
        {
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }
            public string TenantId { get; set; }
            public string SubscriptionId { get; set; }
        }

        public class VmConfigurationSettings
        {
            public string VmResourceGroup { get; set; }
            public string Location { get; set; }
            public string VmSize { get; set; }

            public string DiskStorageResourceGroup { get; set; }
            public string DiskStorageAccountName { get; set; }
            public string DiskStorageContainer { get; set; }
        }

        public class NetworkingSettings
        {
            public string NetworkingResourceGroup { get; set; }
            public string VirtualNetworkName { get; set; }
            public string SubnetName { get; set; }
            public string SecurityGroupName { get; set; }
            public bool AssignPublicIPAddress { get; set; }

            /// <summary>
            /// LoadBalancerName and BackendPool are plain strings beside this flag, and nothing
            /// here requires them when it is true.
            /// </summary>
            public bool PlaceBehindAzureLoadBalancer { get; set; }
            public string LoadBalancerName { get; set; }
            public string BackendPool { get; set; }
        }

        public class Image
        {
            public string Name { get; set; }
            public string VhdPathOrImage { get; set; }
        }
    }
}
