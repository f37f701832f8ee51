/*
 * Runs the retention job in two phases. First it builds a list of projects, each paired with the
 * policy that applies to it, and deletes that project's old, completed and unexcepted builds. Then
 * it deletes old packages from the feeds of each account that has a package age limit. Failures on
 * single builds or packages are logged and skipped. Cancellation stops the work between items, and
 * the counts are logged at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;

namespace Landedex.ScheduleJobs
{
    /// <summary>
    /// Scheduled job that applies retention policies. A project's own policy wins over its
    /// account's, and a project policy with DisableRetentionPolicy keeps everything. Completed
    /// builds older than the policy's days are deleted unless an exception keeps them (NuGet
    /// packages, deployments, branch, tag or message patterns, separated by commas or new lines,
    /// "/regex/" allowed); the project's current build is always kept. An account policy with
    /// DeleteNuGetPackagesOlderThanDays also removes older packages from the account's feeds,
    /// except the package ids it names.
    /// </summary>
    public class ExecuteRetentionPolicy : IScheduleJob
    {
        private IAccountRetentionPolicyRepository accountRetentionPolicyRepository;
        private IProjectRetentionPolicyRepository projectRetentionPolicyRepository;
        private IBuildRepository buildRepository;
        private IDeploymentRepository deploymentRepository;
        private INuGetFeedPackageRepository feedPackageRepository;
        private IBuildService buildService;
        private INuGetServiceV2 nugetService;
        private IEventLogService eventLog;

        public ExecuteRetentionPolicy(IAccountRetentionPolicyRepository accountRetentionPolicyRepository, IProjectRetentionPolicyRepository projectRetentionPolicyRepository,
            IBuildRepository buildRepository, IDeploymentRepository deploymentRepository, INuGetFeedPackageRepository feedPackageRepository,
            IBuildService buildService, INuGetServiceV2 nugetService, IEventLogService eventLog)
        {
            this.accountRetentionPolicyRepository = accountRetentionPolicyRepository;
            this.projectRetentionPolicyRepository = projectRetentionPolicyRepository;
            this.buildRepository = buildRepository;
            this.deploymentRepository = deploymentRepository;
            this.feedPackageRepository = feedPackageRepository;
            this.buildService = buildService;
            this.nugetService = nugetService;
            this.eventLog = eventLog;
        }

        /// <summary>
        /// The parameters are not read; scheduleId and runId only tag the event log entries.
        /// </summary>
        public async Task Run(int scheduleId, int runId, IDictionary<string, object> parameters, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("ExecuteRetentionPolicy - started");
            int deletedBuilds = 0, deletedPackages = 0;

            // Materialized first, so the lookups inside the target query run in memory against a
            // fixed list.
            var projectPolicies = projectRetentionPolicyRepository.GetAll().ToList();
            var accountPolicies = accountRetentionPolicyRepository.GetAll().ToList();

            // Projects with a policy of their own first, then the other projects of accounts with one.
            var targets = projectPolicies.Where(p => !p.DisableRetentionPolicy && p.DeleteBuildsOlderThanDays > 0)
                .Select(p => new { p.Project, p.DeleteBuildsOlderThanDays, p.ExceptBuildsWithNugetPackages, p.ExceptDeployedBuilds, p.ExceptBranchBuilds, p.ExceptTagBuilds, p.ExceptBuildsWithMessage })
                .Concat(accountPolicies.Where(a => a.DeleteBuildsOlderThanDays > 0)
                    .SelectMany(a => a.Account.Projects.Where(p => !projectPolicies.Any(pp => pp.ProjectId == p.ProjectId))
                    .Select(p => new { Project = p, a.DeleteBuildsOlderThanDays, a.ExceptBuildsWithNugetPackages, a.ExceptDeployedBuilds, a.ExceptBranchBuilds, a.ExceptTagBuilds, a.ExceptBuildsWithMessage })))
                .ToList();

            foreach (var target in targets)
            {
                if (cancellationToken.IsCancellationRequested) break;

                var project = target.Project;
                // With 30 days, any build created more than 30 days before this moment is a
                // candidate.
                var cutoff = DateTimeOffset.UtcNow.AddDays(-target.DeleteBuildsOlderThanDays);
                // The first ToList runs the repository query. The age and completion filters then
                // run in memory, so builds still in progress are never deleted.
                var builds = buildRepository.GetMany(b => b.ProjectId == project.ProjectId && !b.IsDeleted && b.BuildId != project.CurrentBuildId).ToList()
                    .Where(b => b.Created < cutoff && BuildStatus.IsCompleted(b.Status)).ToList();

                foreach (var build in builds)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    // The exceptions are checked in order, and any one that holds keeps the build.
                    // The deployment check costs one repository query per build.
                    if (target.ExceptBuildsWithNugetPackages && build.Jobs.Any(j => j.Artifacts.Any(a => a.NuGetPackages != null && a.NuGetPackages.Count > 0))) continue;
                    if (target.ExceptDeployedBuilds && deploymentRepository.GetMany(d => d.BuildJob.BuildId == build.BuildId).Any()) continue;
                    if (Matches(build.Branch, target.ExceptBranchBuilds) || Matches(build.Tag, target.ExceptTagBuilds) || Matches(build.Message, target.ExceptBuildsWithMessage)) continue;

                    // A failed delete is logged and not counted, and the loop goes on with the
                    // next build.
                    try
                    {
                        await buildService.DeleteBuildInternal(build);
                        deletedBuilds++;
                    }
                    catch (Exception ex)
                    {
                        eventLog.Error(EventLogSource.ScheduleJob, scheduleId, $"[{runId}] Error deleting build {build.BuildId} of project {project.ProjectId}", ex.ToString());
                    }
                }
            }

            // Only account policies delete packages; a null DeleteNuGetPackagesOlderThanDays
            // compares as false here and is skipped.
            foreach (var policy in accountPolicies.Where(a => a.DeleteNuGetPackagesOlderThanDays > 0))
            {
                if (cancellationToken.IsCancellationRequested) break;

                var cutoff = DateTimeOffset.UtcNow.AddDays(-policy.DeleteNuGetPackagesOlderThanDays.Value);
                // The age filter runs in the query. The package id exceptions run in memory on the
                // fetched rows.
                var feedPackages = feedPackageRepository.GetMany(fp => fp.NuGetFeed.AccountId == policy.AccountId && fp.NuGetPackage.Published < cutoff).ToList()
                    .Where(fp => !Matches(fp.NuGetPackage.Id, policy.ExceptNuGetPackageIds)).ToList();
                // Cancellation is checked once per account policy, not per package.
                foreach (var feedPackage in feedPackages)
                {
                    try
                    {
                        await nugetService.DeletePackage(feedPackage.NuGetFeed, feedPackage.NuGetPackage);
                        deletedPackages++;
                    }
                    catch (Exception ex)
                    {
                        eventLog.Error(EventLogSource.ScheduleJob, scheduleId, $"[{runId}] Error deleting NuGet package {feedPackage.NuGetPackage.Id} {feedPackage.NuGetPackage.Version}", ex.ToString());
                    }
                }
            }

            // The counts include only successful deletions.
            eventLog.Info(EventLogSource.ScheduleJob, scheduleId, $"[{runId}] Retention policy executed", $"Builds deleted: {deletedBuilds}, NuGet packages deleted: {deletedPackages}");
            Trace.TraceInformation("ExecuteRetentionPolicy - finished: {0} builds, {1} packages deleted", deletedBuilds, deletedPackages);
        }

        /// <summary>
        /// Takes a list of patterns separated by commas or new lines. Trimmed, empty entries are
        /// dropped. A null or empty value never matches, so a build without a tag is never kept by
        /// tag patterns. With "master, /release/", the branch "release-2" matches the second
        /// pattern, and so does "prerelease", because the regular expression is not anchored.
        /// </summary>
        private static bool Matches(string value, string patterns)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrWhiteSpace(patterns))
            {
                return false;
            }
            return patterns.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).Where(p => p.Length > 0)
                .Any(p => value.IsMatchRegexOrString(p));
        }
    }
}
