/*
 * Lists the projects of an account as seen by a role. They come back whole, paged with name and
 * tag filters, or narrowed to one environment with an include mode.
 */
using System.Collections.Generic;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Repositories
{
    public interface IProjectRepository : IRepositoryBase<Project>
    {
        IList<ProjectModel> GetProjects(int accountId, int roleId, bool denyAll);
        ProjectsPagedResults GetProjectsPaged(int accountId, int roleId, bool denyAll, int pageOffset, int pageSize, string filterByName, string filterByTag);

        IList<ProjectModel> GetEnvironmentProjects(int accountId, int roleId, bool denyAll, int environmentId, int projectIncludeMode);
    }
}
