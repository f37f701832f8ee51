/*
 * Account data held for a session: the plan and its status, billing and access flags, time zone,
 * feature flags and job concurrency limits.
 */
using System;

namespace Landedex.Models
{
    public class SessionAccountModel
    {
        public int AccountId { get; set; }
        public string Name { get; set; }
        public string PlanId { get; set; }
        public DateTimeOffset PlanStart { get; set; }
        /// <summary>
        /// PlanEnd is nullable while PlanStart is not, so a plan can have no end.
        /// </summary>
        public DateTimeOffset? PlanEnd { get; set; }
        public string PlanStatus { get; set; }
        public bool GitHubPlan { get; set; }
        public string GitHubPlanOrg { get; set; }
        public bool Unpaid { get; set; }
        public bool Unverified { get; set; }
        public bool Blocked { get; set; }
        public bool ManualPayments { get; set; }
        public string TimeZoneId { get; set; }
        /// <summary>
        /// Feature flags are a single string, and their format is not defined in this type.
        /// </summary>
        public string FeatureFlags { get; set; }
        public bool AllowCustomBuildEnvironment { get; set; }
        public int ConcurrentJobs { get; set; }
        public int PrivateCloudConcurrentJobs { get; set; }
        public bool IsEnterprisePlan { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
