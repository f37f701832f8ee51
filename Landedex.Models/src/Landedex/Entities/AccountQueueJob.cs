/*
 * Carries one queued job's data for an account and project: its identifier, status text,
 * scheduling and private-cloud flags, and timestamps; it has no behavior of its own.
 */
using System;

namespace Landedex.Entities
{
    public class AccountQueueJob
    {
        public string JobId { get; set; }

        public string Status { get; set; }

        public string CloudOrGroupName { get; set; }

        public bool IsScheduled { get; set; }

        public bool IsPrivateCloud { get; set; }

        public DateTimeOffset Created { get; set; }

        public DateTimeOffset? Updated { get; set; }

        public int AccountId { get; set; }

        public int ProjectId { get; set; }

        public int? BuildPriority { get; set; }

        public int? MaxJobs { get; set; }
    }
}
