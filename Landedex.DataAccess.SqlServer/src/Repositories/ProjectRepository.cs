/*
 * Loads project lists from SQL Server stored procedures, using Dapper over the Entity Framework
 * context's connection. Each method opens that connection, runs one procedure that returns several
 * result sets, reads them in the order the procedure emits them, and closes the connection in a
 * finally block. The two full-list methods map each project row together with its NuGet feed. They
 * then attach tags, access rights and builds from later result sets by matching ProjectId. The
 * paged variant also returns the tag names and a total page count.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Landedex.Entities;
using Landedex.Models;
using Dapper;
using Landedex.Contracts;
using ProjectAccessRight = Landedex.Entities.ProjectAccessRight;

namespace Landedex.Repositories
{
    public class ProjectRepository : RepositoryBase<Project>, IProjectRepository
    {
        public ProjectRepository(IDatabaseFactory databaseFactory) : base(databaseFactory)
        {
        }

        public IList<ProjectModel> GetProjects(int accountId, int roleId, bool denyAll)
        {
            try
            {
                // The connection is opened explicitly so that every result set is read on one open
                // connection, and the finally block closes it even if a read throws.
                DataContext.Database.OpenConnection();
                var connection = DataContext.Database.GetDbConnection();
                var procedure = "[dbo].[GetProjects]";
                var parameters = new { accountId, roleId, denyAll };

                using var multiple = connection.QueryMultiple(procedure, parameters, commandType: CommandType.StoredProcedure);
                // With splitOn "Id", the columns from the first column named Id onward fill the
                // NuGetFeedModel, and the earlier columns fill the ProjectModel. The reads that
                // follow must match the procedure's order: projects, then tags, then rights, then
                // builds.
                var projects = multiple.Read<ProjectModel, NuGetFeedModel, ProjectModel>((p, nf) =>
                {
                    p.NuGetFeed = nf;
                    return p;
                }, splitOn: "Id").ToList();
                var tags = multiple.Read<ProjectTag>().ToList();
                var rights = multiple.Read<ProjectAccessRight>().ToList();
                var builds = multiple.Read<BuildModel>().ToList();

                foreach (var project in projects)
                {
                    // Tag names are joined into one string, so tags "api" and "web" become "api,
                    // web". A project with no tags gets an empty string.
                    project.Tags = string.Join(", ", tags.Where(t => t.ProjectId == project.ProjectId).Select(t => t.Name));
                    // Each access-right row is copied into a new AccessRightModel; its ProjectId
                    // is used only for matching.
                    project.AccessRights = rights.Where(r => r.ProjectId == project.ProjectId).Select(r => new AccessRightModel { RoleId = r.RoleId, RightName = r.RightName, Allowed = r.Allowed }).ToList();
                    // Builds are listed newest first, by descending BuildId.
                    project.Builds = builds.Where(b => b.ProjectId == project.ProjectId).OrderByDescending(b => b.BuildId).ToList();
                }

                return projects;
            }
            finally
            {
                DataContext.Database.CloseConnection();
            }
        }

        public ProjectsPagedResults GetProjectsPaged(int accountId, int roleId, bool denyAll, int pageOffset, int pageSize, string filterByName, string filterByTag)
        {
            try
            {
                DataContext.Database.OpenConnection();
                var results = new ProjectsPagedResults();
                var connection = DataContext.Database.GetDbConnection();
                var procedure = "[dbo].[GetProjectsPaged]";
                var parameters = new { accountId, roleId, denyAll, pageOffset, pageSize, filterByName, filterByTag };

                using var multiple = connection.QueryMultiple(procedure, parameters, commandType: CommandType.StoredProcedure);
                // This read order is specific to the paged procedure: the distinct tag names come
                // first, then a single total row count, and only then the projects.
                results.Tags = multiple.Read<string>().ToList();
                var totalRows = multiple.ReadFirstOrDefault<int>();
                // The count is rounded up to whole pages, so 45 rows with a pageSize of 20 give
                // 2.25, which becomes 3. If no count row comes back, the total is 0 and so are the
                // pages.
                results.TotalPages = (int)Math.Ceiling(totalRows / (double)pageSize);
                results.List = multiple.Read<ProjectModel, NuGetFeedModel, ProjectModel>((p, nf) =>
                {
                    p.NuGetFeed = nf;
                    return p;
                }, splitOn: "Id").ToList();
                var tags = multiple.Read<ProjectTag>().ToList();
                var rights = multiple.Read<ProjectAccessRight>().ToList();
                var builds = multiple.Read<BuildModel>().ToList();

                foreach (var project in results.List)
                {
                    project.Tags = string.Join(", ", tags.Where(t => t.ProjectId == project.ProjectId).Select(t => t.Name));
                    project.AccessRights = rights.Where(r => r.ProjectId == project.ProjectId).Select(r => new AccessRightModel { RoleId = r.RoleId, RightName = r.RightName, Allowed = r.Allowed }).ToList();
                    project.Builds = builds.Where(b => b.ProjectId == project.ProjectId).OrderByDescending(b => b.BuildId).ToList();
                }

                return results;
            }
            finally
            {
                DataContext.Database.CloseConnection();
            }
        }

        public IList<ProjectModel> GetEnvironmentProjects(int accountId, int roleId, bool denyAll, int environmentId, int projectIncludeMode)
        {
            try
            {
                DataContext.Database.OpenConnection();
                var connection = DataContext.Database.GetDbConnection();
                var procedure = "[dbo].[GetEnvironmentProjects]";
                var parameters = new { accountId, roleId, denyAll, environmentId, projectIncludeMode };

                using var multiple = connection.QueryMultiple(procedure, parameters, commandType: CommandType.StoredProcedure);
                // Only the first result set is read, so these projects come without a feed, tags,
                // access rights or builds.
                return multiple.Read<ProjectModel>().ToList();
            }
            finally
            {
                DataContext.Database.CloseConnection();
            }
        }
    }
}
