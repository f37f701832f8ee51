/*
 * Lowercase build mode strings. BuildConfigurationModel uses "msbuild" as its default.
 */
namespace Landedex.BuildAgent.Models
{
    public class BuildMode
    {
        public const string MSBuild = "msbuild";
        public const string Script = "script";
        public const string None = "none";
    }
}
