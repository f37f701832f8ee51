/*
 * Forwards a build message from a script to the job hub under the context's JobId. Category is
 * camel-cased when present and passed on as null otherwise. The action completes once the hub call
 * completes.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Landedex.BuildAgent.Api;
using static System.Diagnostics.Trace;

namespace Landedex.BuildAgent.Controllers
{
    public class BuildMessagesController : ApiController
    {
        private IBuildContext context;
        private IBuildJobHubClient jobHubClient;

        public BuildMessagesController(IBuildContext context,
            IBuildJobHubClient jobHubClient)
        {
            this.context = context;
            this.jobHubClient = jobHubClient;
        }

        [HttpPost]
        [Route("api/build/messages")]
        public async Task AddBuildMessage(AddBuildMessageRequest request)
        {
            TraceInformation("AddBuildMessage API");

            await jobHubClient.AddMessage(context.JobId, request.Message, request.Category?.Camelize(), request.Details);
        }
    }
}
