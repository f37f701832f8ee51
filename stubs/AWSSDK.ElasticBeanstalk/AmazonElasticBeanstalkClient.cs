// Stand-in for the AWSSDK.ElasticBeanstalk package, which is not served here: the client, its
// config and the five calls the deployment provider makes, on AWSSDK.Core 4. Signing, retries,
// sending and error responses are left to AWSSDK.Core's pipeline; this file only marshals the
// query parameters, reads the XML results and names the endpoint (the service URL, else the
// region's) and the auth scheme (SigV4).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Amazon.ElasticBeanstalk.Model;
using Amazon.Runtime;
using Amazon.Runtime.Credentials.Internal;
using Amazon.Runtime.Endpoints;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Auth;
using Amazon.Runtime.Internal.Transform;
using Amazon.Util;

namespace Amazon.ElasticBeanstalk
{
    /// <summary>
    /// Declares only these five operations, a small part of the members of the SDK's
    /// IAmazonElasticBeanstalk.
    /// </summary>
    public interface IAmazonElasticBeanstalk
    {
        Task<DescribeEnvironmentsResponse> DescribeEnvironmentsAsync(DescribeEnvironmentsRequest request, CancellationToken cancellationToken = default);
        Task<DescribeApplicationVersionsResponse> DescribeApplicationVersionsAsync(DescribeApplicationVersionsRequest request, CancellationToken cancellationToken = default);
        Task<CreateStorageLocationResponse> CreateStorageLocationAsync(CancellationToken cancellationToken = default);
        Task<CreateApplicationVersionResponse> CreateApplicationVersionAsync(CreateApplicationVersionRequest request, CancellationToken cancellationToken = default);
        Task<UpdateEnvironmentResponse> UpdateEnvironmentAsync(UpdateEnvironmentRequest request, CancellationToken cancellationToken = default);
    }

    public class AmazonElasticBeanstalkConfig : ClientConfig
    {
        public AmazonElasticBeanstalkConfig()
            : base(new DefaultConfigurationProvider(Enum.GetValues(typeof(DefaultConfigurationMode)).Cast<DefaultConfigurationMode>()
                .Select(mode => new DefaultConfiguration { Name = mode, RetryMode = RequestRetryMode.Standard })))
        {
            ServiceId = "Elastic Beanstalk";
            AuthenticationServiceName = "elasticbeanstalk";
            EndpointProvider = new ElasticBeanstalkEndpointProvider();
        }

        public override string RegionEndpointServiceName => "elasticbeanstalk";
        public override string ServiceVersion => "2010-12-01";
        public override string UserAgent => "aws-sdk-dotnet-elasticbeanstalk";

        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters)
        {
            var requestContext = new RequestContext(false) { ClientConfig = this, OriginalRequest = parameters.Request, Request = new DefaultRequest(parameters.Request, ServiceId) };
            return new ElasticBeanstalkEndpointResolver().GetEndpoint(new Amazon.Runtime.Internal.ExecutionContext(requestContext, null));
        }
    }

    /// <summary>
    /// The service URL when one is set, else the region's endpoint.
    /// </summary>
    internal class ElasticBeanstalkEndpointProvider : IEndpointProvider
    {
        public Endpoint ResolveEndpoint(EndpointParameters parameters)
        {
            var url = (string)parameters["Endpoint"];
            return new Endpoint(string.IsNullOrEmpty(url) ? $"https://elasticbeanstalk.{parameters["Region"]}.amazonaws.com" : url);
        }
    }

    internal class ElasticBeanstalkEndpointResolver : BaseEndpointResolver
    {
        protected override EndpointParameters MapEndpointsParameters(IRequestContext requestContext)
        {
            var config = requestContext.ClientConfig;
            var parameters = new EndpointParameters();
            parameters["Region"] = config.RegionEndpoint?.SystemName ?? config.AuthenticationRegion ?? AWSSDKUtils.DetermineRegion(config.ServiceURL) ?? "us-east-1";
            parameters["Endpoint"] = config.ServiceURL;
            return parameters;
        }
    }

    internal class ElasticBeanstalkAuthSchemeHandler : BaseAuthResolverHandler
    {
        protected override List<IAuthSchemeOption> ResolveAuthOptions(IExecutionContext executionContext)
        {
            return AuthSchemeOption.DEFAULT_SIGV4;
        }
    }

    public class AmazonElasticBeanstalkClient : AmazonServiceClient, IAmazonElasticBeanstalk
    {
        public AmazonElasticBeanstalkClient(AWSCredentials credentials, AmazonElasticBeanstalkConfig config)
            : base(credentials, config)
        {
        }

        protected override void CustomizeRuntimePipeline(RuntimePipeline pipeline)
        {
            pipeline.RemoveHandler<EndpointResolver>();
            pipeline.AddHandlerAfter<Marshaller>(new ElasticBeanstalkEndpointResolver());
            pipeline.AddHandlerAfter<Marshaller>(new ElasticBeanstalkAuthSchemeHandler());
        }

        public Task<DescribeEnvironmentsResponse> DescribeEnvironmentsAsync(DescribeEnvironmentsRequest request, CancellationToken cancellationToken = default)
        {
            return Call<DescribeEnvironmentsResponse>(request, cancellationToken);
        }

        public Task<DescribeApplicationVersionsResponse> DescribeApplicationVersionsAsync(DescribeApplicationVersionsRequest request, CancellationToken cancellationToken = default)
        {
            return Call<DescribeApplicationVersionsResponse>(request, cancellationToken);
        }

        public Task<CreateStorageLocationResponse> CreateStorageLocationAsync(CancellationToken cancellationToken = default)
        {
            return Call<CreateStorageLocationResponse>(new CreateStorageLocationRequest(), cancellationToken);
        }

        public Task<CreateApplicationVersionResponse> CreateApplicationVersionAsync(CreateApplicationVersionRequest request, CancellationToken cancellationToken = default)
        {
            return Call<CreateApplicationVersionResponse>(request, cancellationToken);
        }

        public Task<UpdateEnvironmentResponse> UpdateEnvironmentAsync(UpdateEnvironmentRequest request, CancellationToken cancellationToken = default)
        {
            return Call<UpdateEnvironmentResponse>(request, cancellationToken);
        }

        private Task<T> Call<T>(AmazonElasticBeanstalkRequest request, CancellationToken cancellationToken) where T : AmazonElasticBeanstalkResponse, new()
        {
            var options = new InvokeOptions { RequestMarshaller = QueryMarshaller.Instance, ResponseUnmarshaller = new XmlResultUnmarshaller<T>() };
            return InvokeAsync<T>(request, options, cancellationToken);
        }

        /// <summary>
        /// Query protocol: the action, the API version and the request's own parameters, sent as a form POST.
        /// </summary>
        private class QueryMarshaller : IMarshaller<IRequest, AmazonWebServiceRequest>
        {
            public static readonly QueryMarshaller Instance = new QueryMarshaller();

            public IRequest Marshall(AmazonWebServiceRequest input)
            {
                var publicRequest = (AmazonElasticBeanstalkRequest)input;
                IRequest request = new DefaultRequest(input, "Amazon.ElasticBeanstalk");
                request.Parameters.Add("Action", publicRequest.Action);
                request.Parameters.Add("Version", "2010-12-01");
                publicRequest.AddParameters(request.Parameters);
                return request;
            }
        }

        /// <summary>
        /// Reads the "{Action}Result" element of the response; an error document becomes an AmazonElasticBeanstalkException.
        /// </summary>
        private class XmlResultUnmarshaller<T> : XmlResponseUnmarshaller where T : AmazonElasticBeanstalkResponse, new()
        {
            public override AmazonWebServiceResponse Unmarshall(XmlUnmarshallerContext context)
            {
                var response = new T();
                // Takes the first child whose name ends in Result and never reads
                // ResponseMetadata, so the response's RequestId stays unset, unlike the SDK's
                // unmarshallers, which fill it.
                var result = XDocument.Load(context.Stream).Root.Elements().FirstOrDefault(e => e.Name.LocalName.EndsWith("Result"));
                if (result != null)
                    response.Read(result);
                return response;
            }

            public override AmazonServiceException UnmarshallException(XmlUnmarshallerContext context, System.Exception innerException, System.Net.HttpStatusCode statusCode)
            {
                var error = XmlErrorResponseUnmarshaller.GetInstance().Unmarshall(context);
                // Every error code becomes the base AmazonElasticBeanstalkException here, whereas
                // the SDK throws its modelled subclasses, such as InsufficientPrivilegesException,
                // for their codes.
                return new AmazonElasticBeanstalkException(error.Message, innerException, error.Type, error.Code, error.RequestId, statusCode);
            }
        }
    }

    public class AmazonElasticBeanstalkException : AmazonServiceException
    {
        public AmazonElasticBeanstalkException(string message, System.Exception innerException, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, innerException, errorType, errorCode, requestId, statusCode)
        {
        }
    }

    /// <summary>
    /// Only Ready and Terminated are declared, while the SDK's EnvironmentStatus also names
    /// Launching, Updating, Terminating, Aborting and other states.
    /// </summary>
    public class EnvironmentStatus : ConstantClass
    {
        public static readonly EnvironmentStatus Ready = new EnvironmentStatus("Ready");
        public static readonly EnvironmentStatus Terminated = new EnvironmentStatus("Terminated");

        public EnvironmentStatus(string value) : base(value)
        {
        }

        public static implicit operator EnvironmentStatus(string value)
        {
            return FindValue<EnvironmentStatus>(value);
        }
    }
}
