/*
 * Holds the query logic that every provider's repositories share, written against the EF Core
 * context. It covers artifact retention in batches, immediate removal of a job's details,
 * newest-first deployment pages, and account listings of environments and projects filtered by a
 * role's View right. Read methods project into models, either inside the query or in memory after
 * loading with Include. Bulk changes go through ExecuteUpdate and ExecuteDelete, which run in the
 * database at once and leave tracked entities untouched. The only overridable step is
 * ArtifactRepositoryBase.CreatedBefore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Landedex.Entities;
using Landedex.Models;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Repositories
{
    // The queries of the repositories each database provider registers, written once over the
    // shared context; a provider's repository derives from these.

    public abstract class ArtifactRepositoryBase : RepositoryBase<Artifact>
    {
        /// <summary>
        /// DeleteOldArtifacts marks at most this many a call; its caller takes a smaller count as
        /// the last batch.
        /// </summary>
        private const int DELETE_BATCH_SIZE = 1000;

        protected ArtifactRepositoryBase(IDatabaseFactory databaseFactory) : base(databaseFactory) { }

        /// <summary>
        /// Artifacts created before the date; a provider whose SQL cannot compare these dates
        /// overrides it.
        /// </summary>
        protected virtual IQueryable<Artifact> CreatedBefore(DateTimeOffset date)
        {
            // Stays a query composed into the caller's SQL. Both retention methods pass their
            // cutoff through here, so an override changes both.
            return DataContext.Artifacts.Where(a => a.Created < date);
        }

        /// <summary>
        /// Marks artifacts older than maxAgeMonths as deleted, in id order, and returns how many.
        /// </summary>
        public int DeleteOldArtifacts(int maxAgeMonths)
        {
            // The cutoff is maxAgeMonths calendar months before now in UTC; AddMonths clamps to a
            // shorter month's last day, and 0 means now. Ordering by id before Take makes each
            // batch deterministic. Skipping rows already marked deleted makes repeated calls move
            // on to the next 1000 rather than mark the same rows again.
            var ids = CreatedBefore(DateTimeOffset.UtcNow.AddMonths(-maxAgeMonths))
                .Where(a => !a.IsDeleted)
                .OrderBy(a => a.ArtifactId)
                .Select(a => a.ArtifactId)
                .Take(DELETE_BATCH_SIZE)
                .ToList();
            // Updates only the listed ids, so the count is at most DELETE_BATCH_SIZE. An empty
            // list touches no rows and returns 0. The update runs in the database at once, so
            // Artifact entities already loaded in the context keep their old IsDeleted value in
            // memory.
            return DataContext.Artifacts.Where(a => ids.Contains(a.ArtifactId)).ExecuteUpdate(s => s.SetProperty(a => a.IsDeleted, true));
        }

        /// <summary>
        /// Returns deleted artifacts older than maxAgeMonths whose files are not purged yet, with
        /// the storage of their job, and (unless dryRun) marks them purged so the next call gets
        /// the next ones.
        /// </summary>
        public IList<DeletedArtifactModel> PurgeDeletedArtifacts(int maxAgeMonths, int maxRows, bool dryRun)
        {
            // Uses the same cutoff and id order as DeleteOldArtifacts. Take comes before the
            // projection, so maxRows limits artifact rows. The job's storage fields are read
            // inside the same query, so no BuildJob entity is loaded.
            var artifacts = CreatedBefore(DateTimeOffset.UtcNow.AddMonths(-maxAgeMonths))
                .Where(a => a.IsDeleted && !a.IsProcessedDeleted)
                .OrderBy(a => a.ArtifactId)
                .Take(maxRows)
                .Select(a => new DeletedArtifactModel
                {
                    ArtifactId = a.ArtifactId,
                    FileName = a.FileName,
                    ArtifactsStoragePath = a.BuildJob.ArtifactsStoragePath,
                    ArtifactStorageId = a.BuildJob.ArtifactStorageId,
                    Created = a.Created
                })
                .ToList();

            // With dryRun the same rows are returned but not marked, so a later call returns them
            // again.
            if (!dryRun)
            {
                // Ids come from the rows already read, so exactly the returned artifacts are
                // marked, even if others have become eligible since.
                var ids = artifacts.Select(a => a.ArtifactId).ToList();
                // Runs at once as its own statement, outside SaveChanges, and the list is returned
                // unchanged whether or not it runs.
                DataContext.Artifacts.Where(a => ids.Contains(a.ArtifactId)).ExecuteUpdate(s => s.SetProperty(a => a.IsProcessedDeleted, true));
            }

            return artifacts;
        }
    }

    // A job's details are removed at once, without the unit of work's Commit, as their callers
    // expect.

    public abstract class JobMessageRepositoryBase : RepositoryBase<JobMessage>
    {
        protected JobMessageRepositoryBase(IDatabaseFactory databaseFactory) : base(databaseFactory) { }

        public void DeleteJobMessages(string jobId)
        {
            // Deletes every message whose JobId matches, in one statement. A job with no messages
            // deletes nothing, and message entities already tracked stay in the context.
            DataContext.JobMessages.Where(m => m.JobId == jobId).ExecuteDelete();
        }
    }

    public abstract class BuildJobTestRepositoryBase : RepositoryBase<BuildJobTest>
    {
        protected BuildJobTestRepositoryBase(IDatabaseFactory databaseFactory) : base(databaseFactory) { }

        public void DeleteJobTests(string jobId)
        {
            // Same immediate delete as DeleteJobMessages, keyed by BuildJobId instead.
            DataContext.BuildJobTests.Where(t => t.BuildJobId == jobId).ExecuteDelete();
        }
    }

    public abstract class BuildJobCompilationMessageRepositoryBase : RepositoryBase<BuildJobCompilationMessage>
    {
        protected BuildJobCompilationMessageRepositoryBase(IDatabaseFactory databaseFactory) : base(databaseFactory) { }

        public void DeleteJobCompilationMessages(string jobId)
        {
            // Also keyed by BuildJobId; a job with no compilation messages deletes nothing.
            DataContext.BuildJobCompilationMessages.Where(m => m.BuildJobId == jobId).ExecuteDelete();
        }
    }

    /// <summary>
    /// Both list methods share Page and differ only in their scope filter and the model they
    /// project into.
    /// </summary>
    public abstract class DeploymentRepositoryBase : RepositoryBase<Deployment>
    {
        protected DeploymentRepositoryBase(IDatabaseFactory databaseFactory) : base(databaseFactory) { }

        /// <summary>
        /// Build is null when the deployment has no BuildJob. Environment is always filled, read
        /// from the DeploymentEnvironment navigation in the same query.
        /// </summary>
        public IList<ProjectDeploymentModel> GetProjectDeployments(int projectId, int startDeploymentId, int recordsNumber)
        {
            return Page(d => d.ProjectId == projectId, startDeploymentId, recordsNumber)
                .Select(d => new ProjectDeploymentModel
                {
                    DeploymentId = d.DeploymentId,
                    Build = d.BuildJob == null ? null : new ProjectDeploymentModel.BuildModel
                    {
                        BuildId = d.BuildJob.Build.BuildId,
                        Version = d.BuildJob.Build.Version,
                        Message = d.BuildJob.Build.Message,
                        Branch = d.BuildJob.Build.Branch
                    },
                    Environment = new ProjectDeploymentModel.EnvironmentModel
                    {
                        DeploymentEnvironmentId = d.DeploymentEnvironmentId,
                        Name = d.DeploymentEnvironment.Name,
                        Provider = d.DeploymentEnvironment.Provider
                    },
                    Status = d.Status,
                    Started = d.Started,
                    Finished = d.Finished
                })
                .ToList();
        }

        /// <summary>
        /// Project and Build each fall back to null when the deployment has none. The projection
        /// runs in SQL, so only the listed columns are read.
        /// </summary>
        public IList<EnvironmentDeploymentModel> GetEnvironmentDeployments(int deploymentEnvironmentId, int startDeploymentId, int recordsNumber)
        {
            return Page(d => d.DeploymentEnvironmentId == deploymentEnvironmentId, startDeploymentId, recordsNumber)
                .Select(d => new EnvironmentDeploymentModel
                {
                    DeploymentId = d.DeploymentId,
                    Project = d.Project == null ? null : new EnvironmentDeploymentModel.ProjectModel
                    {
                        ProjectId = d.Project.ProjectId,
                        Name = d.Project.Name,
                        AccountName = d.Project.Account.Name,
                        Slug = d.Project.Slug
                    },
                    Build = d.BuildJob == null ? null : new EnvironmentDeploymentModel.BuildModel
                    {
                        BuildId = d.BuildJob.Build.BuildId,
                        Version = d.BuildJob.Build.Version,
                        Message = d.BuildJob.Build.Message,
                        Branch = d.BuildJob.Build.Branch
                    },
                    Status = d.Status,
                    Started = d.Started,
                    Finished = d.Finished
                })
                .ToList();
        }

        /// <summary>
        /// Newest first, from startDeploymentId down (from the newest when it is 0), at most
        /// recordsNumber deployments that are not deleted.
        /// </summary>
        private IQueryable<Deployment> Page(Expression<Func<Deployment, bool>> scope, int startDeploymentId, int recordsNumber)
        {
            // The scope joins the same SQL as the paging filter. For example, startDeploymentId
            // 500 with recordsNumber 20 returns the 20 highest non-deleted ids that are 500 or
            // lower. Since the bound is inclusive, passing one less than the last id returned
            // gives the next page without overlap.
            return DataContext.Deployments
                .Where(scope)
                .Where(d => !d.IsDeleted && (startDeploymentId <= 0 || d.DeploymentId <= startDeploymentId))
                .OrderByDescending(d => d.DeploymentId)
                .Take(recordsNumber);
        }
    }

    /// <summary>
    /// Visible holds the access rule and ToModels the model shape, and both list methods use the
    /// two.
    /// </summary>
    public abstract class DeploymentEnvironmentRepositoryBase : RepositoryBase<DeploymentEnvironment>
    {
        protected DeploymentEnvironmentRepositoryBase(IDatabaseFactory databaseFactory) : base(databaseFactory) { }

        public IList<DeploymentEnvironmentModel> GetEnvironments(int accountId, int roleId, bool denyAll)
        {
            // Unpaged list of every visible environment sorted by name, with the same model as the
            // paged version.
            return ToModels(Visible(accountId, roleId, denyAll).OrderBy(e => e.Name));
        }

        /// <summary>
        /// Tags lists the tags of every environment the role sees; the name (contains) and tag
        /// (exact) filters then narrow the pages.
        /// </summary>
        public EnvironmentsPagedResults GetEnvironmentsPaged(int accountId, int roleId, bool denyAll, int pageOffset, int pageSize, string filterByName, string filterByTag)
        {
            var environments = Visible(accountId, roleId, denyAll);
            // This query runs at once; Distinct and the sort happen in the database, so name order
            // follows its collation.
            var results = new EnvironmentsPagedResults
            {
                Tags = environments.SelectMany(e => e.Tags).Select(t => t.Name).Distinct().OrderBy(n => n).ToList()
            };

            if (!string.IsNullOrEmpty(filterByName))
            {
                // The name is wrapped in % for a contains match, and case sensitivity follows the
                // database collation.
                environments = environments.Where(e => EF.Functions.Like(e.Name, "%" + filterByName + "%"));
            }

            if (!string.IsNullOrEmpty(filterByTag))
            {
                environments = environments.Where(e => e.Tags.Any(t => t.Name == filterByTag));
            }

            // Counts the filtered set and rounds up: 41 environments with pageSize 20 give 3
            // pages, and none give 0.
            results.TotalPages = (int)Math.Ceiling(environments.Count() / (double)pageSize);
            // pageOffset is a row count passed to Skip, not a page number: offset 40 with pageSize
            // 20 gives the third page.
            results.List = ToModels(environments.OrderBy(e => e.Name).Skip(pageOffset).Take(pageSize));
            return results;
        }

        /// <summary>
        /// The account's environments that are not deleted and that the role may view: with
        /// denyAll only those that allow it View, else all but those that deny it View.
        /// </summary>
        private IQueryable<DeploymentEnvironment> Visible(int accountId, int roleId, bool denyAll)
        {
            var environments = DataContext.DeploymentEnvironments.Where(e => e.AccountId == accountId && !e.IsDeleted);
            // With no access-right row for the role, an environment is hidden when denyAll is true
            // and shown when it is false. Rows for other rights or other roles never matter.
            return denyAll
                ? environments.Where(e => e.AccessRights.Any(r => r.RoleId == roleId && r.RightName == "View" && r.Allowed))
                : environments.Where(e => !e.AccessRights.Any(r => r.RoleId == roleId && r.RightName == "View" && !r.Allowed));
        }

        private static List<DeploymentEnvironmentModel> ToModels(IQueryable<DeploymentEnvironment> environments)
        {
            // Include loads tags and access rights together with the environments. AsEnumerable
            // then moves the projection into memory, where string.Join and the nested lists are
            // built without further queries. Tags comes out comma-separated, such as "prod, eu".
            return environments.Include(e => e.Tags).Include(e => e.AccessRights).AsEnumerable()
                .Select(e => new DeploymentEnvironmentModel
                {
                    DeploymentEnvironmentId = e.DeploymentEnvironmentId,
                    AccountId = e.AccountId,
                    Name = e.Name,
                    Provider = e.Provider,
                    ProjectsMode = e.ProjectsMode,
                    Tags = string.Join(", ", e.Tags.Select(t => t.Name)),
                    AccessRights = e.AccessRights.Select(r => new AccessRightModel { RoleId = r.RoleId, RightName = r.RightName, Allowed = r.Allowed }).ToList(),
                    Created = e.Created,
                    Updated = e.Updated
                })
                .ToList();
        }
    }

    /// <summary>
    /// GetProjects and GetProjectsPaged share Visible and ToModels. GetEnvironmentProjects shares
    /// only Visible and builds a lighter model.
    /// </summary>
    public abstract class ProjectRepositoryBase : RepositoryBase<Project>
    {
        protected ProjectRepositoryBase(IDatabaseFactory databaseFactory) : base(databaseFactory) { }

        public IList<ProjectModel> GetProjects(int accountId, int roleId, bool denyAll)
        {
            return ToModels(Visible(accountId, roleId, denyAll).OrderBy(p => p.Name));
        }

        /// <summary>
        /// Projects that have been built, the last built first; Tags lists the tags of every
        /// project the role sees, and the name (contains) and tag (exact) filters narrow the pages.
        /// </summary>
        public ProjectsPagedResults GetProjectsPaged(int accountId, int roleId, bool denyAll, int pageOffset, int pageSize, string filterByName, string filterByTag)
        {
            // Tags are collected before the CurrentBuildId filter, so tags of visible projects
            // that were never built still appear.
            var projects = Visible(accountId, roleId, denyAll);
            var results = new ProjectsPagedResults
            {
                Tags = projects.SelectMany(p => p.Tags).Select(t => t.Name).Distinct().OrderBy(n => n).ToList()
            };

            // Projects without a CurrentBuildId are left out of both the count and the pages.
            projects = projects.Where(p => p.CurrentBuildId.HasValue);
            if (!string.IsNullOrEmpty(filterByName))
            {
                projects = projects.Where(p => EF.Functions.Like(p.Name, "%" + filterByName + "%"));
            }

            if (!string.IsNullOrEmpty(filterByTag))
            {
                projects = projects.Where(p => p.Tags.Any(t => t.Name == filterByTag));
            }

            // Rounds up like the environment paging, over built projects that pass the filters
            // only.
            results.TotalPages = (int)Math.Ceiling(projects.Count() / (double)pageSize);
            // The highest CurrentBuildId comes first. Name decides between projects with equal
            // ids, which keeps Skip and Take pages stable.
            results.List = ToModels(projects.OrderByDescending(p => p.CurrentBuildId).ThenBy(p => p.Name).Skip(pageOffset).Take(pageSize));
            return results;
        }

        /// <summary>
        /// The projects the role sees that the environment deploys: all of them, only those it
        /// lists, or all but those (DeploymentEnvironmentProjectsMode).
        /// </summary>
        public IList<ProjectModel> GetEnvironmentProjects(int accountId, int roleId, bool denyAll, int environmentId, int projectIncludeMode)
        {
            // Starting from the visible projects means the environment's mode can never add a
            // project the role cannot see.
            var projects = Visible(accountId, roleId, denyAll);
            // listed stays an IQueryable, so Contains becomes a subquery in the same SQL rather
            // than a list loaded into memory.
            var listed = DataContext.DeploymentEnvironmentProjects.Where(ep => ep.DeploymentEnvironmentId == environmentId).Select(ep => ep.ProjectId);
            // Any mode other than Include or Exclude leaves every visible project in place, which
            // is the all-projects case.
            if (projectIncludeMode == DeploymentEnvironmentProjectsMode.Include)
            {
                projects = projects.Where(p => listed.Contains(p.ProjectId));
            }
            else if (projectIncludeMode == DeploymentEnvironmentProjectsMode.Exclude)
            {
                projects = projects.Where(p => !listed.Contains(p.ProjectId));
            }

            // Projected in SQL without tags, access rights, feeds or builds, unlike ToModels.
            return projects.OrderBy(p => p.Name)
                .Select(p => new ProjectModel { ProjectId = p.ProjectId, AccountId = p.AccountId, AccountName = p.Account.Name, Name = p.Name, Slug = p.Slug })
                .ToList();
        }

        /// <summary>
        /// The account's projects that are not deleted and that the role may view: with denyAll
        /// only those that allow it View, else all but those that deny it View.
        /// </summary>
        private IQueryable<Project> Visible(int accountId, int roleId, bool denyAll)
        {
            // Same rule as DeploymentEnvironmentRepositoryBase.Visible, applied to project access
            // rights; change the two together.
            var projects = DataContext.Projects.Where(p => p.AccountId == accountId && !p.IsDeleted);
            return denyAll
                ? projects.Where(p => p.AccessRights.Any(r => r.RoleId == roleId && r.RightName == "View" && r.Allowed))
                : projects.Where(p => !p.AccessRights.Any(r => r.RoleId == roleId && r.RightName == "View" && !r.Allowed));
        }

        /// <summary>
        /// The list model: the project with its feed, tags, access rights and current build.
        /// </summary>
        private static List<ProjectModel> ToModels(IQueryable<Project> projects)
        {
            // The five Includes load the account, feeds, tags, access rights and current build
            // with the projects, so the in-memory projection reads them without further queries.
            // Only the first feed becomes NuGetFeed, and Builds holds at most the current build.
            return projects.Include(p => p.Account).Include(p => p.NuGetFeeds).Include(p => p.Tags).Include(p => p.AccessRights).Include(p => p.CurrentBuild)
                .AsEnumerable()
                .Select(p => new ProjectModel
                {
                    ProjectId = p.ProjectId,
                    AccountId = p.AccountId,
                    AccountName = p.Account.Name,
                    Name = p.Name,
                    Slug = p.Slug,
                    CurrentBuildId = p.CurrentBuildId,
                    RepositoryType = p.RepositoryType,
                    RepositoryScm = p.RepositoryScm,
                    RepositoryName = p.RepositoryName,
                    RepositoryBranch = p.RepositoryBranch,
                    IsPrivate = p.IsPrivateRepository,
                    NuGetFeed = p.NuGetFeeds.Select(f => new NuGetFeedModel
                    {
                        NuGetFeedId = f.NuGetFeedId,
                        Id = f.FeedId,
                        Name = f.Name,
                        AccountId = f.AccountId,
                        ProjectId = f.ProjectId,
                        IsPrivateProject = p.IsPrivateRepository,
                        PublishingEnabled = f.PublishingEnabled,
                        AccountTimeZoneId = p.Account.TimeZoneId,
                        Created = f.Created,
                        Updated = f.Updated
                    }).FirstOrDefault(),
                    Tags = string.Join(", ", p.Tags.Select(t => t.Name)),
                    AccessRights = p.AccessRights.Select(r => new AccessRightModel { RoleId = r.RoleId, RightName = r.RightName, Allowed = r.Allowed }).ToList(),
                    Builds = p.CurrentBuild == null ? new List<BuildModel>() : new List<BuildModel> { ToModel(p.CurrentBuild) },
                    Created = p.Created,
                    Updated = p.Updated
                })
                .ToList();
        }

        /// <summary>
        /// Copies the build's fields one to one. IsTag is derived as true exactly when Tag is
        /// neither null nor empty.
        /// </summary>
        private static BuildModel ToModel(Build build)
        {
            return new BuildModel
            {
                BuildId = build.BuildId,
                ProjectId = build.ProjectId,
                BuildNumber = build.BuildNumber,
                Version = build.Version,
                Message = build.Message,
                Branch = build.Branch,
                Tag = build.Tag,
                IsTag = !string.IsNullOrEmpty(build.Tag),
                CommitId = build.CommitId,
                AuthorName = build.AuthorName,
                AuthorUsername = build.AuthorUsername,
                CommitterName = build.CommitterName,
                CommitterUsername = build.CommitterUsername,
                Committed = build.Committed,
                PullRequestId = build.PullRequestId,
                PullRequestName = build.PullRequestName,
                Status = build.Status,
                Started = build.Started,
                Finished = build.Finished,
                Created = build.Created,
                Updated = build.Updated
            };
        }
    }
}
