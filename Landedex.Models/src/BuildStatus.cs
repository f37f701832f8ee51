/*
 * Defines the build status strings and predicates that test a status string against them, ignoring
 * case, so "Running" and "running" both match. Each predicate returns false for null, because
 * string.Equals with one null and one non-null operand is false.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class BuildStatus
    {
        public const string Queued = "queued";
        public const string Starting = "starting";
        public const string Running = "running";
        public const string Success = "success";
        public const string Failed = "failed";
        /// <summary>
        /// Cancelling is a separate, non-terminal state, and IsCompleted does not count it.
        /// </summary>
        public const string Cancelling = "cancelling";
        public const string Cancelled = "cancelled";
        /// <summary>
        /// Unknown has no predicate of its own and counts as not completed.
        /// </summary>
        public const string Unknown = "unknown";

        public static bool IsStarting(string status)
        {
            return string.Equals(Starting, status, StringComparison.OrdinalIgnoreCase);
        }
        
        public static bool IsRunning(string status)
        {
            return string.Equals(Running, status, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsFailed(string status)
        {
            return string.Equals(Failed, status, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSuccess(string status)
        {
            return string.Equals(Success, status, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for the terminal states success, failed and cancelled; queued, starting,
        /// running, cancelling and unknown all return false. For example "FAILED" returns true,
        /// while "cancelling" returns false.
        /// </summary>
        public static bool IsCompleted(string status)
        {
            return string.Equals(Success, status, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Failed, status, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Cancelled, status, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsQueued(string status)
        {
            return string.Equals(Queued, status, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsCancelling(string status)
        {
            return string.Equals(Cancelling, status, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsCancelled(string status)
        {
            return string.Equals(Cancelled, status, StringComparison.OrdinalIgnoreCase);
        }
    }
}
