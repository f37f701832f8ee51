using System.Collections.Generic;
using System.Xml.Serialization;

namespace Landedex.Deploy.Azure.Models
{
    /// <summary>
    /// A cloud service as the management API returns it ("Get Hosted Service").
    /// </summary>
    [XmlRoot("HostedService", Namespace = Namespaces.WindowsAzure)]
    [XmlType(Namespace = Namespaces.WindowsAzure)]
    public class HostedService
    {
        public string ServiceName { get; set; }

        [XmlArrayItem("Deployment")]
        public List<HostedServiceDeployment> Deployments { get; set; }
    }

    /// <summary>
    /// A deployment in one slot of a cloud service ("Get Deployment").
    /// </summary>
    [XmlRoot("Deployment", Namespace = Namespaces.WindowsAzure)]
    [XmlType(Namespace = Namespaces.WindowsAzure)]
    public class HostedServiceDeployment
    {
        public string Name { get; set; }
        public DeploymentSlot DeploymentSlot { get; set; }
        public string Label { get; set; }
    }

    public enum DeploymentSlot
    {
        Production,
        Staging
    }

    internal static class Namespaces
    {
        public const string WindowsAzure = "http://schemas.microsoft.com/windowsazure";
    }
}
