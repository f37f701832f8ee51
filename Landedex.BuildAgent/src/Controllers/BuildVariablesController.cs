/*
 * Lets a build script set an environment variable. Name must be non-empty and Value non-null. The
 * variable is then set for this agent process and queued in the context's PendingVariables,
 * replacing any earlier value with the same name. Nothing is sent to the job hub here.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using Landedex.BuildAgent.Api;
using LandedexSdk = Landedex.Models;
using static System.Diagnostics.Trace;

namespace Landedex.BuildAgent.Controllers
{
    public class BuildVariablesController : ApiController
    {
        private IBuildContext context;
        private IBuildJobHubClient jobHubClient;

        public BuildVariablesController(IBuildContext context,
            IBuildJobHubClient jobHubClient)
        {
            this.context = context;
            this.jobHubClient = jobHubClient;
        }

        [HttpPost]
        [Route("api/build/variables")]
        public void SetBuildVariable(SetBuildVariableRequest request)
        {
            TraceInformation("SetBuildVariable API");

            if (string.IsNullOrEmpty(request.Name))
                throw new ArgumentNullException(nameof(request.Name));

            if (request.Value == null)
                throw new ArgumentNullException(nameof(request.Value));

            // set environment variable
            Environment.SetEnvironmentVariable(request.Name, request.Value);

            context.PendingVariables[request.Name] = request.Value;
        }
    }
}
