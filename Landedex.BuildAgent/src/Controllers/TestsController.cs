/*
 * Relays test results from the build to the job hub for the current job, with single and batch
 * actions for adding tests and for updating them. A single request is wrapped in a one-element
 * array. A batch is passed through ArrayExtensions.Split with a size of 10, and each resulting
 * subset is sent in its own call. The hub's test methods return void, so every action finishes
 * synchronously once its calls have been made.
 */
using System;
using System.Web.Http;
using Landedex.BuildAgent.Api;
using Landedex.Utilities;
using static System.Diagnostics.Trace;

namespace Landedex.BuildAgent.Controllers
{
    public class TestsController : ApiController
    {
        private IBuildContext context;
        private IBuildJobHubClient jobHubClient;

        public TestsController(IBuildContext context, IBuildJobHubClient jobHubClient)
        {
            this.context = context;
            this.jobHubClient = jobHubClient;
        }

        [HttpPost]
        [Route("api/tests")]
        public void AddTest(AddTestRequest test)
        {
            TraceInformation("Start API: POST api/tests");

            // AddTests returns void, so there is nothing to await and no hub failure result comes
            // back to this action.
            this.jobHubClient.AddTests(this.context.JobId, new[] { test });

            TraceInformation("Finish API: POST api/tests");
        }

        [HttpPost]
        [Route("api/tests/batch")]
        public void AddTestBatch(AddTestRequest[] tests)
        {
            TraceInformation("Start API: POST api/tests/batch");

            // A null or empty batch sends nothing and still returns normally.
            if (tests != null && tests.Length != 0)
            {
                foreach (var subset in ArrayExtensions.Split(tests, 10))
                    this.jobHubClient.AddTests(this.context.JobId, subset);
            }

            TraceInformation("Finish API: POST api/tests/batch");
        }

        [HttpPut]
        [Route("api/tests")]
        public void UpdateTest(UpdateTestRequest test)
        {
            TraceInformation("Start API: PUT api/tests");

            this.jobHubClient.UpdateTests(this.context.JobId, new[] { test });

            TraceInformation("Finish API: PUT api/tests");
        }

        [HttpPut]
        [Route("api/tests/batch")]
        public void UpdateTestBatch(UpdateTestRequest[] tests)
        {
            TraceInformation("Start API: PUT api/tests/batch");

            // Same guard as AddTestBatch: a null or empty batch sends nothing.
            if (tests != null && tests.Length != 0)
            {
                foreach (var subset in ArrayExtensions.Split(tests, 10))
                    this.jobHubClient.UpdateTests(this.context.JobId, subset);
            }

            TraceInformation("Finish API: PUT api/tests/batch");
        }
    }
}
