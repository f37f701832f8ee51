/*
 * Distribution strategy values are lowercase literals, unlike the nameof-based constants
 * elsewhere, so Evenly is "evenly".
 */
namespace Landedex.Models
{
    public class BuildCloudGroupDistributionStrategy
    {
        public const string Evenly = "evenly";
        public const string RoundRobin = "roundrobin";
        public const string Random = "random";
    }
}
