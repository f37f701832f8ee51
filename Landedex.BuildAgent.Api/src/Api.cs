using System;
using System.Collections.Generic;

namespace Landedex.BuildAgent.Api {

    /// <summary>
    /// Push test results request model.
    /// </summary>
    public class PushTestResultsRequest {
		public IList<AddTestRequest> Tests { get; set; }
    }

    /// <summary>
    /// Set build progress message request model.
    /// </summary>
    public class SetBuildProgressMessageRequest {
        public String Message { get; set; }
    }

	/// <summary>
	/// Artifact type.
	/// </summary>
	public enum ArtifactType {
		Auto,
		WebDeployPackage,
		ElasticBeanstalkPackage,
		OctopusPackage,
		NuGetPackage,
		AzureCloudService,
		AzureCloudServiceConfig,
		SsdtPackage,
		Zip,
		File,
		WebApplication
	}

}
