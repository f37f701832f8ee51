/*
 * XML request bodies for creating and upgrading a deployment, written by XmlSerializer into the
 * management namespace, with one element per property named after it.
 */
using System.Xml.Serialization;

namespace Landedex.Deploy.Azure.Models
{
    /// <summary>
    /// Body of "Create Deployment"; Label and Configuration travel Base64-encoded.
    /// </summary>
    [XmlRoot("CreateDeployment", Namespace = Namespaces.WindowsAzure)]
    [XmlType(Namespace = Namespaces.WindowsAzure)]
    public class DeploymentCreateParameters
    {
        /// <summary>
        /// XmlSerializer writes elements in declaration order, so reordering these properties
        /// reorders the body that is sent.
        /// </summary>
        public string Name { get; set; }
        public string PackageUrl { get; set; }
        public string Label { get; set; }
        public string Configuration { get; set; }
        public bool StartDeployment { get; set; }
    }

    /// <summary>
    /// Body of "Upgrade Deployment"; Label and Configuration travel Base64-encoded.
    /// </summary>
    [XmlRoot("UpgradeDeployment", Namespace = Namespaces.WindowsAzure)]
    [XmlType(Namespace = Namespaces.WindowsAzure)]
    public class DeploymentUpgradeParameters
    {
        /// <summary>
        /// The same ordering rule holds here, and Mode is written as the name of its enum member.
        /// </summary>
        public DeploymentUpgradeMode Mode { get; set; }
        public string PackageUrl { get; set; }
        public string Configuration { get; set; }
        public string Label { get; set; }
        public string RoleToUpgrade { get; set; }
        public bool Force { get; set; }
    }

    /// <summary>
    /// XmlSerializer writes and reads each member by its name, so renaming a member changes the
    /// text that is sent.
    /// </summary>
    public enum DeploymentUpgradeMode
    {
        Auto,
        Manual,
        Simultaneous
    }
}
