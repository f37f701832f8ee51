/*
 * Turns a build and its jobs into template data for notifications and commit statuses, converting
 * times into an account's time zone and building commit and artifact links. It also pushes a
 * build's outcome to the repository's source control provider and applies edited commit details,
 * raising account and project events after they are saved. Deletion is soft: DeleteBuildAsync
 * checks the account and calls DeleteBuildInternal. That method first marks the build deleted
 * under the account-jobs lock, then repoints the project's current build under the project lock,
 * and finally removes NuGet packages and deployments. All changes are committed through Save, and
 * the lock names come from the mutex helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Utilities;
using Autofac;
using NuGet.Versioning;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace Landedex.Services
{
    public partial class BuildService : IBuildService
    {
        /// <summary>
        /// Status text comes from BuildStatus.IsSuccess, while Passed and Failed use a separate
        /// test against the literal "failed", so the two come from different checks. Started and
        /// Finished use the "g" pattern (short date plus short time) after conversion to the given
        /// account's time zone. Duration is a TimeSpan string such as "00:03:25" and is set only
        /// when both ends are known.
        /// </summary>
        public async Task<BuildNotificationTemplateData> GetBuildNotificationData(Account account, Build build)
        {
            var applicationUrl = systemSettings.GetGeneralSettings().ApplicationUrl;

            // Case-sensitive string comparison: any status other than exactly "failed" counts as
            // passed here.
            var passed = build.Status != "failed";

            var data = new BuildNotificationTemplateData
            {
                Status = Models.BuildStatus.IsSuccess(build.Status) ? "completed" : "failed",
                Passed = passed,
                Failed = !passed,
                Started = build.Started != null ? timeZoneService.ConvertFromUtc(account.TimeZoneId, build.Started.Value.UtcDateTime).ToString("g") : null,
                Finished = build.Finished != null ? timeZoneService.ConvertFromUtc(account.TimeZoneId, build.Finished.Value.UtcDateTime).ToString("g") : null,
                Duration = build.Started != null && build.Finished != null ? (build.Finished.Value - build.Started.Value).ToString() : null,
                ProjectId = build.ProjectId,
                ProjectName = build.Project.Name,
                BuildId = build.BuildId,
                BuildNumber = build.BuildNumber,
                BuildVersion = build.Version,
                BuildUrl = GetBuildUrl(build),
                NotificationSettingsUrl = $"{applicationUrl}/notifications",
                RepositoryProvider = build.Project.RepositoryType,
                RepositoryScm = build.Project.RepositoryScm,
                RepositoryName = build.Project.RepositoryName,
                Branch = build.Branch,
                Tag = build.Tag,
                CommitId = build.CommitId != null && build.CommitId.Length > 10 ? build.CommitId.Substring(0, 10) : build.CommitId,
                CommitAuthor = build.AuthorName,
                CommitAuthorEmail = build.AuthorEmail,
                CommitAuthorUsername = build.AuthorUsername,
                CommitMessage = GetBuildBriefMessage(build.Message),
                CommitMessageExtended = GetBuildExtendedMessage(build.Message),
                CommitDate = timeZoneService.ConvertFromUtc(account.TimeZoneId, build.Committed.UtcDateTime).ToString("g"),
                CommitterName = build.CommitterName,
                CommitterEmail = build.CommitterEmail,
                IsPullRequest = build.PullRequestId != null,
                PullRequestId = build.PullRequestId,
                Messages = build.Messages.Select(m => ToModel(m)).ToList()
            };

            // add commit URL
            if (data.RepositoryProvider.ToLower() == "github")
            {
                // CommitUrl embeds data.CommitId, which is already cut to 10 characters; e.g. a
                // 40-character SHA appears in the link as its first 10 characters.
                data.CommitUrl = $"https://github.com/{data.RepositoryName}/commit/{data.CommitId}";
            }
            else if (data.RepositoryProvider.ToLower() == "bitbucket")
            {
                data.CommitUrl = $"https://bitbucket.org/{data.RepositoryName}/commits/{data.CommitId}";
            }
            else if (data.RepositoryProvider.ToLower() == "vso")
            {
                var parts = data.RepositoryName.Split('/');
                if (parts[0] == "git")
                {
                    data.CommitUrl = $"https://{parts[1]}.visualstudio.com/DefaultCollection/_git/{parts[3]}/commit/{data.CommitId}";
                }
                else
                {
                    data.CommitUrl = $"https://{parts[1]}.visualstudio.com/DefaultCollection/{parts[3]}/_versionControl/changeset/{data.CommitId}";
                }
            }
            else if (data.RepositoryProvider.ToLower() == "gitlab")
            {
                // Providers not matched above leave CommitUrl unset.
                data.CommitUrl = $"https://gitlab.com/{data.RepositoryName}/commit/{data.CommitId}";
            }

            // add jobs
            foreach (var job in build.Jobs)
            {
                // Jobs are awaited one at a time, so data.Jobs keeps the order of build.Jobs.
                data.Jobs.Add(await GetBuildJobNotificationData(account, job));
            }

            return data;
        }

        /// <summary>
        /// Builds the per-job model. Message counts come from jobService and compiler output from
        /// buildJobService. The status text is passed through Capitalize, and Passed uses the same
        /// literal "failed" test as the build-level data.
        /// </summary>
        public async Task<BuildJobNotificationTemplateData> GetBuildJobNotificationData(Account account, BuildJob job)
        {
            var passed = job.Job.Status != "failed";

            var messages = jobService.GetMessages(job.Job);
            var compilationMessages = buildJobService.GetCompilationMessages(job);

            var data = new BuildJobNotificationTemplateData
            {
                Id = job.JobId,
                Name = job.Job.Name,
                Status = job.Job.Status.Capitalize(),
                Passed = passed,
                Failed = !passed,
                Started = job.Job.Started != null ? timeZoneService.ConvertFromUtc(account.TimeZoneId, job.Job.Started.Value.UtcDateTime).ToString("g") : null,
                Finished = job.Job.Finished != null ? timeZoneService.ConvertFromUtc(account.TimeZoneId, job.Job.Finished.Value.UtcDateTime).ToString("g") : null,
                Duration = job.Job.Started != null && job.Job.Finished != null ? (job.Job.Finished.Value - job.Job.Started.Value).ToString() : null,
                Messages = messages.List,
                MessagesTotal = messages.Total,
                MessagesError = messages.Errors,
                CompilationMessages = compilationMessages.List,
                Artifacts = await GetNotificationArtifacts(job, DEFAULT_JOB_START_TIMEOUT_SECONDS)
            };

            return data;
        }

        /// <summary>
        /// Uses the time zone of the account that owns the project, not a caller-supplied account.
        /// IsPullRequest tests PullRequestId only for null, while IsBranch and IsTag treat empty
        /// strings as absent. IsBranch is true only when there is neither a pull request id nor a
        /// tag.
        /// </summary>
        private CommitStatusTemplateData GetCommitStatusTemplateData(Build build)
        {
            var account = build.Project.Account;

            var data = new CommitStatusTemplateData
            {
                ProjectId = build.ProjectId,
                ProjectName = build.Project.Name,
                BuildId = build.BuildId,
                BuildNumber = build.BuildNumber,
                BuildVersion = build.Version,
                RepositoryProvider = build.Project.RepositoryType,
                RepositoryScm = build.Project.RepositoryScm,
                RepositoryName = build.Project.RepositoryName,
                Branch = build.Branch,
                Tag = build.Tag,
                CommitId = build.CommitId != null && build.CommitId.Length > 10 ? build.CommitId.Substring(0, 10) : build.CommitId,
                CommitAuthor = build.AuthorName,
                CommitAuthorEmail = build.AuthorEmail,
                CommitAuthorUsername = build.AuthorUsername,
                CommitMessage = GetBuildBriefMessage(build.Message),
                CommitMessageExtended = GetBuildExtendedMessage(build.Message),
                CommitDate = timeZoneService.ConvertFromUtc(account.TimeZoneId, build.Committed.UtcDateTime).ToString("g"),
                CommitterName = build.CommitterName,
                CommitterEmail = build.CommitterEmail,
                IsPullRequest = build.PullRequestId != null,
                IsBranch = String.IsNullOrEmpty(build.PullRequestId) && string.IsNullOrEmpty(build.Tag),
                IsTag = !string.IsNullOrEmpty(build.Tag),
                PullRequestId = build.PullRequestId,
                PullRequestName = build.PullRequestName
            };

            return data;
        }

        /// <summary>
        /// Maps the job's downloadable artifacts to notification models. Url is taken from the
        /// artifact, while Permalink points at this application's API, e.g.
        /// {applicationUrl}/api/buildjobs/{jobId}/artifacts/{fileName}, with the file name inserted
        /// as is.
        /// </summary>
        private async Task< IList<NotificationArtifactModel>> GetNotificationArtifacts(BuildJob job, int leaseTimeoutMinutes)
        {
            var artifacts = await buildJobService.GetDownloadableArtifacts(job, leaseTimeoutMinutes);

            var applicationUrl = systemSettings.GetGeneralSettings().ApplicationUrl;

            return artifacts.Select(a => new NotificationArtifactModel
            {
                FileName = a.FileName,
                Name = a.Name,
                Type = a.Type,
                Size = a.Size,
                Url = a.Url,
                Permalink = $"{applicationUrl}/api/buildjobs/{job.JobId}/artifacts/{a.FileName}"
            }).ToList();
        }

        /// <summary>
        /// Link to the build page, built from the account name, project slug and build id, e.g.
        /// {applicationUrl}/project/acct/my-proj/builds/42.
        /// </summary>
        private string GetBuildUrl(Build build)
        {
            var applicationUrl = systemSettings.GetGeneralSettings().ApplicationUrl;

            return $"{applicationUrl}/project/{build.Project.Account.Name}/{build.Project.Slug}/builds/{build.BuildId}";
        }

        /// <summary>
        /// The provider is resolved by RepositoryType with Autofac's ResolveOptionalKeyed, which
        /// yields null when nothing is registered under that key; the resulting exception on the
        /// call below lands in the catch.
        /// </summary>
        private async Task SetRepositoryCommitStatus(Build build, string customStatus = null, string customDescription = null)
        {
            var project = build.Project;

            var sourceControlProvider = scope.ResolveOptionalKeyed<ISourceControlProvider>(project.RepositoryType);

            try
            {
                string status = null;
                string description = null;

                // Failed maps to "failure", cancelled to "error", and every other status to
                // "success". customStatus and customDescription each override their default
                // independently.
                if (Models.BuildStatus.IsFailed(build.Status))
                {
                    status = customStatus ?? "failure";
                    description = customDescription ?? "LandeDex build failed";
                }
                else if (Models.BuildStatus.IsCancelled(build.Status))
                {
                    status = customStatus ?? "error";
                    description = customDescription ?? "LandeDex build cancelled";
                }
                else
                {
                    status = customStatus ?? "success";
                    description = customDescription ?? "LandeDex build succeeded";
                }

                var statusData = GetCommitStatusTemplateData(build);

                await sourceControlProvider.SetCommitStatus(build, GetBuildUrl(build), status, description, statusData, build.PullRequestHeadRepository);
            }
            catch(Exception ex)
            {
                // Every exception is swallowed and logged with only its message, so a
                // commit-status problem never fails the calling operation.
                Trace.TraceWarning("Error setting {0} repository '{1}' status (buildId={2}): {3}", project.RepositoryType, project.RepositoryName, build.BuildId, ex.Message);
            }
        }

        /// <summary>
        /// "all" always matches. "myCommits" matches when the user's full name or email equals the
        /// commit author's, ignoring case. Any other setting, including null, returns false.
        /// </summary>
        private bool ShouldBeAddedToNotification(string buildNotification, User user, string commitAuthorName, string commitAuthorEmail)
        {
            if (buildNotification == "all")
            {
                return true;
            }
            else if (buildNotification == "myCommits")
            {
                if (user.FullName.Equals(commitAuthorName, StringComparison.OrdinalIgnoreCase)
                    || user.Email.Equals(commitAuthorEmail, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public async Task<Build> UpdateBuildDetails(Build build, UpdateBuildDetailsRequest details)
        {
            if (build == null)
            {
                throw new ArgumentNullException("build");
            }

            // Only non-empty values overwrite a field; null or empty strings in the request keep
            // the build's current value. Committed is applied whenever it has a value.
            if (!String.IsNullOrEmpty(details.Version))
            {
                build.Version = details.Version;
            }
            if (!String.IsNullOrEmpty(details.Message))
            {
                build.Message = details.Message;
            }
            if (!String.IsNullOrEmpty(details.CommitId))
            {
                build.CommitId = details.CommitId;
            }
            if (details.Committed.HasValue)
            {
                build.Committed = details.Committed.Value;
            }
            if (!String.IsNullOrEmpty(details.AuthorName))
            {
                build.AuthorName = details.AuthorName;
            }
            if (!String.IsNullOrEmpty(details.AuthorEmail))
            {
                build.AuthorEmail = details.AuthorEmail;
            }
            if (!String.IsNullOrEmpty(details.AuthorUsername))
            {
                build.AuthorUsername = details.AuthorUsername;
            }
            if (!String.IsNullOrEmpty(details.CommitterName))
            {
                build.CommitterName = details.CommitterName;
            }
            if (!String.IsNullOrEmpty(details.CommitterEmail))
            {
                build.CommitterEmail = details.CommitterEmail;
            }
            if (!String.IsNullOrEmpty(details.CommitterUsername))
            {
                build.CommitterUsername = details.CommitterUsername;
            }

            // The event carries the raw request values, so listeners receive null or empty for
            // fields that were not changed.
            var args = new BuildDetailsChangedEventArgs
            {
                BuildId = build.BuildId,
                Version = details.Version,
                Message = details.Message,
                CommitId = details.CommitId,
                Committed = details.Committed,
                AuthorName = details.AuthorName,
                AuthorEmail = details.AuthorEmail,
                AuthorUsername = details.AuthorUsername,
                CommitterName = details.CommitterName,
                CommitterEmail = details.CommitterEmail,
                CommitterUsername = details.CommitterUsername
            };

            build.Updated = DateTime.UtcNow;

            try
            {
                // Any failure while committing is reported as a duplicate-version
                // InvalidDataException, whatever its real cause.
                Save();
            }
            catch
            {
                throw new InvalidDataException("Build with specified version already exists.");
            }

            // Events go out only after a successful commit: account listeners first, then project
            // listeners.
            await accountEvents.BuildDetailsChanged(build.Project.AccountId, args);
            await projectEvents.BuildDetailsChanged(build.ProjectId, args);

            return build;
        }

        /// <summary>
        /// Already-deleted builds return quietly. Unverified or blocked accounts are rejected
        /// before anything is changed.
        /// </summary>
        public async Task DeleteBuildAsync(Build build)
        {
            Trace.TraceInformation("[Delete build internal {0}] Started.", build.BuildId);

            if (build.IsDeleted)
            {
                Trace.TraceInformation("[Delete build {0}] Build has been already deleted.", build.BuildId);
                return;
            }

            if (build.Project.Account.Unverified)
            {
                throw new AccountUnverifiedException("Activate LandeDex account to delete build.");
            }

            if (build.Project.Account.Blocked)
            {
                throw new AccountBlockedException();
            }

            // Captured beforehand because DeleteBuildInternal appends a suffix to build.Version
            // before the log entry is written.
            var originalVersion = build.Version;

            await DeleteBuildInternal(build);

            eventLog.Info(EventLogSource.Build, build.ProjectId, $"Build version {originalVersion} deleted by <user-details id=\"{securityContext.User.UserId}\"></user-details>");
        }

        /// <summary>
        /// The two lock sections run one after the other and are not nested. projectDeleting makes
        /// the project's current-build pointer be cleared outright instead of recomputed.
        /// </summary>
        public async Task DeleteBuildInternal(Build build, bool projectDeleting = false)
        {
            Trace.TraceInformation("[Delete build internal (build) {0} NEW] Started.", build.BuildId);

            await cache.RunWithDistributedLockAsync(
                GetAccountJobsMutex(build.Project.AccountId),
                async () =>
                {
                    // Reloading inside the lock picks up a deletion committed by a concurrent
                    // caller. That case then throws here, whereas DeleteBuildAsync's own check
                    // returns quietly.
                    buildRepository.Reload(build);

                    if (build.IsDeleted)
                    {
                        throw new InvalidOperationException("Build has been deleted.");
                    }

                    build.IsDeleted = true;
                    // E.g. "1.0.5" becomes "1.0.5-" followed by 32 hex digits, freeing the
                    // original version string for a new build.
                    build.Version = $"{build.Version}-{Guid.NewGuid().ToString("N")}"; // to allow storing new build with same version
                    build.Updated = DateTime.UtcNow;

                    // The deletion flag is committed before CompleteBuild runs, so it stays
                    // persisted even if completing the build fails.
                    Save();

                    if (!Models.BuildStatus.IsCompleted(build.Status))
                    {
                        // A build still in progress is completed as "cancelled" with a deletion
                        // message.
                        await CompleteBuild(build, null, "cancelled", "Build has been deleted.");
                    }
                }
            );

            await cache.RunWithDistributedLockAsync(
                GetProjectMutex(build.ProjectId),
                () =>
                {
                    var project = build.Project;

                    // The project is reloaded under its own lock so the CurrentBuildId comparison
                    // uses the stored value.
                    projectRepository.Reload(project);

                    if (projectDeleting)
                    {
                        project.CurrentBuildId = null;
                    }
                    else if (project.CurrentBuildId == build.BuildId)
                    {
                        // let's update last build info
                        Trace.TraceInformation("[Delete build internal (build) {0}] updating project's last build.", build.BuildId);

                        // When the deleted build was the project's current one, the pointer moves
                        // to the build GetPreviousBuild returns, or to null if there is none.
                        var previousBuild = GetPreviousBuild(build);
                        if (previousBuild != null)
                        {
                            project.CurrentBuild = previousBuild;
                        }
                        else
                        {
                            project.CurrentBuildId = null;
                        }
                    }

                    Save();

                    return Task.CompletedTask;
                }
            );

            // delete nuget packages
            foreach (var nugetPackage in build.Jobs.SelectMany(j => j.Artifacts).SelectMany(a => a.NuGetPackages).ToList())
            {
                // Every package from every job artifact is deleted from every feed of the project,
                // so 3 packages and 2 feeds mean 6 DeletePackage calls. The package list is
                // materialized first, before any awaits.
                foreach (var nugetFeed in build.Project.NuGetFeeds)
                {
                    Trace.TraceInformation("[Delete build internal (build) {0}] deleting nuget package '{1}' from project feed '{2}'.", build.BuildId, nugetPackage.Id, nugetFeed.FeedId);

                    await nugetService.DeletePackage(nugetFeed, nugetPackage);
                }
            }

            // Deployments are removed only when the build's status counts as success; other builds
            // keep theirs.
            if (Models.BuildStatus.IsSuccess(build.Status))
            {
                Trace.TraceInformation("[Delete build internal (build) {0}] deleting deployments on successful build.", build.BuildId);

                // delete deployments
                var deployments = build.Jobs.SelectMany(j => j.Deployments);
                foreach (var deployment in deployments)
                {
                    await deploymentDeletionService.DeleteDeployment(deployment);
                }
            }

            Trace.TraceInformation("[Delete build internal {0}] Build has been deleted.", build.BuildId);
        }

        /// <summary>
        /// Lock names are scoped per account, project, job or cloud group, so callers only block
        /// each other when they share the same id.
        /// </summary>
        private string GetAccountJobsMutex(int accountId)
        {
            return $"account_jobs_{accountId}";
        }

        private string GetProjectMutex(int projectId)
        {
            return $"project_mutex_{projectId}";
        }

        private string GetJobMutex(string jobId)
        {
            return $"job_mutex_{jobId}";
        }

        private string GetCloudGroupMutex(int accountId, string cloudOrGroupName)
        {
            // The cloud or group name is lowercased with invariant culture, so "Linux" and "linux"
            // share one lock, e.g. cloud_group_mutex_7_linux.
            return $"cloud_group_mutex_{accountId}_{cloudOrGroupName.ToLowerInvariant()}";
        }

        public string GetAccountCloudsMutex(int accountId)
        {
            return $"account_clouds_mutex_{accountId}";
        }

        /// <summary>
        /// Commits every pending change tracked by the unit of work, not only the build currently
        /// being handled.
        /// </summary>
        private void Save()
        {
            unitOfWork.Commit();
        }

        /// <summary>
        /// Looks up the first environment variable whose name matches, ignoring case. It returns
        /// null when the variable is missing, has no value object, or holds an empty string.
        /// </summary>
        private static string? GetBuildJobVariable(string variableName, BuildConfigurationModel buildJobConfiguration)
        {
            var variable = buildJobConfiguration.EnvironmentVariables.FirstOrDefault(v => variableName.Equals(v.Name, StringComparison.OrdinalIgnoreCase));

            if (variable == null ||
                variable.Value == null ||
                String.IsNullOrEmpty(variable.Value.Value))
            {
                return null;
            }

            return variable.Value.Value;
        }
    }
}
