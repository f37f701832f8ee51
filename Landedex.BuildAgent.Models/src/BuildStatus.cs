/*
 * Defines the lowercase build status strings and case-insensitive checks against them. Each check
 * compares a constant to the input, so a null status gives false rather than throwing.
 */
using System;

namespace Landedex.BuildAgent.Models
{
    public class BuildStatus
    {
        public const string Queued = "queued";
        public const string Running = "running";
        public const string Success = "success";
        public const string Failed = "failed";
        public const string Cancelling = "cancelling";
        public const string Cancelled = "cancelled";
        public const string Unknown = "unknown";

        /// <summary>
        /// "Running", "RUNNING" and "running" all match, because the comparison ignores case.
        /// </summary>
        public static bool IsRunning(string status)
        {
            return Running.Equals(status, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsFailed(string status)
        {
            return Failed.Equals(status, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSuccess(string status)
        {
            return Success.Equals(status, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Success, failed and cancelled count as completed; cancelling, queued, running and
        /// unknown do not, so a build that is still cancelling returns false.
        /// </summary>
        public static bool IsCompleted(string status)
        {
            return Success.Equals(status, StringComparison.OrdinalIgnoreCase) ||
                Failed.Equals(status, StringComparison.OrdinalIgnoreCase) ||
                Cancelled.Equals(status, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsQueued(string status)
        {
            return Queued.Equals(status, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsCancelling(string status)
        {
            return Cancelling.Equals(status, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsCancelled(string status)
        {
            return Cancelled.Equals(status, StringComparison.OrdinalIgnoreCase);
        }
    }
}
