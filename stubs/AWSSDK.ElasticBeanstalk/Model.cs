// Stand-in for the AWSSDK.ElasticBeanstalk package's model: the requests, responses and types of the
// calls the deployment provider makes, each writing its query parameters or reading its result.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Amazon.Runtime;

namespace Amazon.ElasticBeanstalk.Model
{
    public abstract class AmazonElasticBeanstalkRequest : AmazonWebServiceRequest
    {
        internal abstract string Action { get; }

        internal virtual void AddParameters(IDictionary<string, string> parameters)
        {
        }

        /// <summary>
        /// Query-protocol lists: "Name.member.1.Field", "Name.member.2.Field" ...
        /// </summary>
        internal static void AddMembers<T>(IDictionary<string, string> parameters, string name, IEnumerable<T> items, params (string Field, System.Func<T, string> Value)[] fields)
        {
            int index = 1;
            foreach (var item in items ?? Enumerable.Empty<T>())
            {
                foreach (var field in fields)
                {
                    var value = field.Value(item);
                    if (value != null)
                        parameters[$"{name}.member.{index}{(field.Field == null ? "" : "." + field.Field)}"] = value;
                }
                index++;
            }
        }
    }

    public abstract class AmazonElasticBeanstalkResponse : AmazonWebServiceResponse
    {
        internal virtual void Read(XElement result)
        {
        }

        internal static string Value(XElement element, string name)
        {
            return element.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        }

        internal static IEnumerable<XElement> Members(XElement element, string name)
        {
            return element.Elements().Where(e => e.Name.LocalName == name).SelectMany(e => e.Elements());
        }
    }

    public class DescribeEnvironmentsRequest : AmazonElasticBeanstalkRequest
    {
        public string ApplicationName { get; set; }
        public List<string> EnvironmentNames { get; set; }
        public bool IncludeDeleted { get; set; }

        internal override string Action => "DescribeEnvironments";

        internal override void AddParameters(IDictionary<string, string> parameters)
        {
            parameters["ApplicationName"] = ApplicationName;
            AddMembers(parameters, "EnvironmentNames", EnvironmentNames, (null, n => n));
            // IncludeDeleted is always sent, false included, whereas the SDK's marshaller writes
            // it only when it has been set.
            parameters["IncludeDeleted"] = IncludeDeleted ? "true" : "false";
        }
    }

    public class EnvironmentDescription
    {
        public string EnvironmentId { get; set; }
        public EnvironmentStatus Status { get; set; }
    }

    public class DescribeEnvironmentsResponse : AmazonElasticBeanstalkResponse
    {
        public List<EnvironmentDescription> Environments { get; set; } = new List<EnvironmentDescription>();

        internal override void Read(XElement result)
        {
            // Only EnvironmentId and Status are read from each member; the SDK's
            // EnvironmentDescription carries many more fields, such as EnvironmentName, CNAME and
            // Health.
            Environments = Members(result, "Environments").Select(e => new EnvironmentDescription
            {
                EnvironmentId = Value(e, "EnvironmentId"),
                Status = Value(e, "Status")
            }).ToList();
        }
    }

    public class DescribeApplicationVersionsRequest : AmazonElasticBeanstalkRequest
    {
        public string ApplicationName { get; set; }

        internal override string Action => "DescribeApplicationVersions";

        internal override void AddParameters(IDictionary<string, string> parameters)
        {
            parameters["ApplicationName"] = ApplicationName;
        }
    }

    public class ApplicationVersionDescription
    {
        public string VersionLabel { get; set; }
    }

    public class DescribeApplicationVersionsResponse : AmazonElasticBeanstalkResponse
    {
        public List<ApplicationVersionDescription> ApplicationVersions { get; set; } = new List<ApplicationVersionDescription>();

        internal override void Read(XElement result)
        {
            // Only VersionLabel is read, and no MaxRecords or NextToken paging is sent or
            // returned, unlike the SDK's request and response.
            ApplicationVersions = Members(result, "ApplicationVersions").Select(v => new ApplicationVersionDescription { VersionLabel = Value(v, "VersionLabel") }).ToList();
        }
    }

    internal class CreateStorageLocationRequest : AmazonElasticBeanstalkRequest
    {
        internal override string Action => "CreateStorageLocation";
    }

    public class CreateStorageLocationResponse : AmazonElasticBeanstalkResponse
    {
        public string S3Bucket { get; set; }

        internal override void Read(XElement result)
        {
            S3Bucket = Value(result, "S3Bucket");
        }
    }

    public class S3Location
    {
        public string S3Bucket { get; set; }
        public string S3Key { get; set; }
    }

    public class CreateApplicationVersionRequest : AmazonElasticBeanstalkRequest
    {
        public string ApplicationName { get; set; }
        public bool AutoCreateApplication { get; set; }
        public string VersionLabel { get; set; }
        public S3Location SourceBundle { get; set; }

        internal override string Action => "CreateApplicationVersion";

        internal override void AddParameters(IDictionary<string, string> parameters)
        {
            parameters["ApplicationName"] = ApplicationName;
            // AutoCreateApplication is always written, unlike the SDK, which sends it only once it
            // has been set.
            parameters["AutoCreateApplication"] = AutoCreateApplication ? "true" : "false";
            parameters["VersionLabel"] = VersionLabel;
            // SourceBundle is read without a null check, so a request without one throws
            // NullReferenceException here, where the SDK would leave the bundle parameters out.
            parameters["SourceBundle.S3Bucket"] = SourceBundle.S3Bucket;
            parameters["SourceBundle.S3Key"] = SourceBundle.S3Key;
        }
    }

    public class CreateApplicationVersionResponse : AmazonElasticBeanstalkResponse
    {
    }

    public class ConfigurationOptionSetting
    {
        public string Namespace { get; set; }
        public string OptionName { get; set; }
        public string Value { get; set; }
    }

    public class OptionSpecification
    {
        public string Namespace { get; set; }
        public string OptionName { get; set; }
    }

    public class UpdateEnvironmentRequest : AmazonElasticBeanstalkRequest
    {
        public string EnvironmentName { get; set; }
        public string VersionLabel { get; set; }
        public List<ConfigurationOptionSetting> OptionSettings { get; set; }
        public List<OptionSpecification> OptionsToRemove { get; set; }

        internal override string Action => "UpdateEnvironment";

        internal override void AddParameters(IDictionary<string, string> parameters)
        {
            parameters["EnvironmentName"] = EnvironmentName;
            parameters["VersionLabel"] = VersionLabel;
            AddMembers(parameters, "OptionSettings", OptionSettings, ("Namespace", o => o.Namespace), ("OptionName", o => o.OptionName), ("Value", o => o.Value));
            AddMembers(parameters, "OptionsToRemove", OptionsToRemove, ("Namespace", o => o.Namespace), ("OptionName", o => o.OptionName));
        }
    }

    public class UpdateEnvironmentResponse : AmazonElasticBeanstalkResponse
    {
    }
}
