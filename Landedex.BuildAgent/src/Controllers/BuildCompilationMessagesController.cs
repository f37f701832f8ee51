/*
 * Receives compiler messages from the build and forwards them to the job hub under the context's
 * JobId. Non-relative file and project paths are first rewritten relative to the context's
 * BuildFolder. The category is camel-cased. Null paths and a null category are passed on
 * unchanged.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using Landedex.BuildAgent.Api;
using Landedex.Utilities;
using static System.Diagnostics.Trace;

namespace Landedex.BuildAgent.Controllers
{
    public class BuildCompilationMessagesController : ApiController
    {
        private IBuildContext context;
        private IBuildJobHubClient jobHubClient;

        public BuildCompilationMessagesController(IBuildContext context,
            IBuildJobHubClient jobHubClient)
        {
            this.context = context;
            this.jobHubClient = jobHubClient;
        }

        [HttpPost]
        [Route("api/build/compilationmessages")]
        public async Task AddCompilationBuildMessage(AddBuildCompilationMessageRequest request)
        {
            TraceInformation("AddCompilationBuildMessage");

            string fileName = request.FileName;
            // Relative paths are kept as given; only other paths are converted, with BuildFolder
            // as the base.
            if (fileName != null && !FileSystemUtility.IsRelativePath(fileName))
                fileName = FileSystemUtility.GetRelativePath(context.BuildFolder, fileName);

            string projectFileName = request.ProjectFileName;
            if (projectFileName != null && !FileSystemUtility.IsRelativePath(projectFileName))
                projectFileName = FileSystemUtility.GetRelativePath(context.BuildFolder, projectFileName);

            // Line, Column and ProjectName pass through as received; Category is the only field
            // that is reshaped.
            await jobHubClient.AddCompilationMessage(context.JobId, request.Message, request.Category?.Camelize(), request.Details,
                fileName, request.Line, request.Column, request.ProjectName, projectFileName);
        }
    }
}
