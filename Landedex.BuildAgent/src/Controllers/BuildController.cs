/*
 * Applies a script's change to build details. All fields are first forwarded to the job hub. Each
 * supplied value is then copied into the shared IBuildContext and exported as a process
 * environment variable. Every exported variable is also queued in PendingVariables, the same
 * dictionary BuildVariablesController writes to. Fields that are null or empty still go to the hub
 * but leave the local state unchanged.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using Landedex.BuildAgent.Api;
using LandedexSdk = Landedex.Models;
using static System.Diagnostics.Trace;

namespace Landedex.BuildAgent.Controllers
{
    public class BuildController : ApiController
    {
        private IBuildContext context;
        private IBuildJobHubClient jobHubClient;

        public BuildController(IBuildContext context,
            IBuildJobHubClient jobHubClient)
        {
            this.context = context;
            this.jobHubClient = jobHubClient;
        }

        [HttpPut]
        [Route("api/build")]
        public async Task UpdateBuildDetails(UpdateBuildDetailsRequest request)
        {
            TraceInformation("UpdateBuildDetails API");

            // The hub call is awaited first, so if it throws, no context field or variable below
            // changes. The committer fields and AuthorUsername are sent only to the hub and are
            // never applied locally.
            await jobHubClient.UpdateBuildDetails(context.JobId, new Models.UpdateBuildDetailsRequest
            {
                Version = request.Version,
                Message = request.Message,
                CommitId = request.CommitId,
                Committed = request.Committed,
                CommitterName = request.CommitterName,
                CommitterEmail = request.CommitterEmail,
                CommitterUsername = request.CommitterUsername,
                AuthorName = request.AuthorName,
                AuthorEmail = request.AuthorEmail,
                AuthorUsername = request.AuthorUsername
            });

            if (!string.IsNullOrEmpty(request.Version))
            {
                context.BuildVersion = request.Version;
                UpdateEnvironmentVariable("LANDEDEX_BUILD_VERSION", request.Version);
            }

            if (!string.IsNullOrEmpty(request.Message))
            {
                context.RepositoryCommitMessage = request.Message;
                UpdateEnvironmentVariable("LANDEDEX_REPO_COMMIT_MESSAGE", request.Message);
            }

            if (!string.IsNullOrEmpty(request.CommitId))
            {
                context.RepositoryCommitId = request.CommitId;
                UpdateEnvironmentVariable("LANDEDEX_REPO_COMMIT", request.CommitId);
            }

            if (request.Committed.HasValue)
            {
                context.RepositoryCommitTimestamp = request.Committed.Value.UtcDateTime;
                // UtcDateTime has UTC kind, so the "O" round-trip format yields ISO 8601 text
                // ending in Z.
                UpdateEnvironmentVariable("LANDEDEX_REPO_COMMIT_TIMESTAMP", request.Committed.Value.UtcDateTime.ToString("O"));
            }

            if (!string.IsNullOrEmpty(request.AuthorName))
            {
                context.RepositoryCommitAuthorName = request.AuthorName;
                UpdateEnvironmentVariable("LANDEDEX_REPO_COMMIT_AUTHOR", request.AuthorName);
            }

            if (!string.IsNullOrEmpty(request.AuthorEmail))
            {
                context.RepositoryCommitAuthorEmail = request.AuthorEmail;
                UpdateEnvironmentVariable("LANDEDEX_REPO_COMMIT_AUTHOR_EMAIL", request.AuthorEmail);
            }
        }

        /// <summary>
        /// Sets the variable for this agent process and records it in PendingVariables. The indexer
        /// overwrites an earlier value for the same name instead of throwing.
        /// </summary>
        private void UpdateEnvironmentVariable(string name, string value)
        {
            // set environment variable
            Environment.SetEnvironmentVariable(name, value);

            context.PendingVariables[name] = value;
        }
    }
}
