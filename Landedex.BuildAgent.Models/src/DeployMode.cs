/*
 * Lowercase deploy mode strings. BuildConfigurationModel uses "providers" as its default.
 */
namespace Landedex.BuildAgent.Models
{
    public class DeployMode
    {
        public const string Providers = "providers";
        public const string Script = "script";
        public const string None = "none";
    }
}
