/*
 * Plan definition: id, name, and a decimal price with an interval string. It also holds the limits
 * the plan grants: private repository and project limits, concurrent and private-cloud job counts,
 * build timeout in minutes, user and organization counts, and an enterprise flag.
 */
namespace Landedex.Models
{
    public class PlanModel
    {
        public string PlanId { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public string Interval { get; set; }
        public bool PrivateRepositoriesAllowed { get; set; }
        public int PrivateRepositoriesLimit { get; set; }

        public int PrivateProjectsLimit { get; set; }

        public int ConcurrentJobs { get; set; }
        public int PrivateCloudConcurrentJobs { get; set; }

        public int BuildTimeoutMinutes { get; set; }
        public bool IsEnterprise { get; set; }

        public int UsersNumber { get; set; }
        public int OrgsNumber { get; set; }
    }
}
