/*
 * Generic page of results: items, total page count and previous and next flags. The subclasses fix
 * the item type for accounts, projects and environments. Project and environment pages also carry
 * a Tags list beside the items.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// One page of a list, with the flags the pager shows.
    /// </summary>
    public class PagedResults<T>
    {
        public IList<T> List { get; set; }
        public int TotalPages { get; set; }
        public bool HasPreviousPage { get; set; }
        public bool HasNextPage { get; set; }
    }

    public class AccountOnPremisePagedResults : PagedResults<AccountOnPremiseModel>
    {
    }

    public class ProjectsPagedResults : PagedResults<ProjectModel>
    {
        public IList<string> Tags { get; set; }
    }

    public class EnvironmentsPagedResults : PagedResults<DeploymentEnvironmentModel>
    {
        public IList<string> Tags { get; set; }
    }
}
