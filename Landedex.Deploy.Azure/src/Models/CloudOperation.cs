using System.Xml.Serialization;

namespace Landedex.Deploy.Azure.Models
{
    /// <summary>
    /// Status of an asynchronous management request ("Get Operation Status").
    /// </summary>
    [XmlRoot("Operation", Namespace = Namespaces.WindowsAzure)]
    [XmlType(Namespace = Namespaces.WindowsAzure)]
    public class CloudOperation
    {
        public string ID { get; set; }
        public CloudOperationStatus Status { get; set; }
        public CloudOperationError Error { get; set; }
    }

    public enum CloudOperationStatus
    {
        InProgress,
        Succeeded,
        Failed
    }

    /// <summary>
    /// The error a failed operation or a rejected request reports.
    /// </summary>
    [XmlRoot("Error", Namespace = Namespaces.WindowsAzure)]
    [XmlType(Namespace = Namespaces.WindowsAzure)]
    public class CloudOperationError
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}
