/*
 * String constants for plan ids; Trial has the same value, trial, as PlanStatus.Trial.
 */
namespace Landedex.Models
{
    public class Plans
    {
        public const string Free = "free";
        public const string Trial = "trial";
        public const string ServerCE = "server_ce";
        public const string ServerTrial = "server_trial";
        public const string OnPremise = "on_premise";
    }
}
