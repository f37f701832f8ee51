/*
 * String constants for plan status values: trial, select, active and expired.
 */
namespace Landedex.Models
{
    public class PlanStatus
    {
        public const string Trial = "trial";
        public const string Select = "select";
        public const string Active = "active";
        public const string Expired = "expired";
    }
}
