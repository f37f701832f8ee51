/*
 * Exposes a local GET endpoint that forwards a run-once query for a job and block to the server
 * hub and returns its true/false answer.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Web.Http;

namespace Landedex.DeploymentAgent.Controllers
{
    public class RunOnceController : ApiController
    {
        private IDeploymentJobHubClient jobHubClient;

        public RunOnceController(IDeploymentJobHubClient jobHubClient)
        {
            this.jobHubClient = jobHubClient;
        }

        [HttpGet]
        [Route("api/runonce/{jobId}/{blockName}")]
        public Task<bool> GetRunOnce(string jobId, string blockName)
        {
            Trace.TraceInformation("Run once block {0} for {1}", blockName, jobId);

            // The host waits up to 20 seconds for the hub connection before invoking.
            return jobHubClient.RunOncePerDeployment(jobId, blockName);
        }
    }
}
