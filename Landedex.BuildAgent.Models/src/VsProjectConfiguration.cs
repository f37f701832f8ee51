/*
 * One project configuration: platform, configuration name and whether it is built.
 */
namespace Landedex.BuildAgent.Models
{
    public class VsProjectConfiguration
    {
        public string Platform { get; set; }
        public string Configuration { get; set; }
        public bool IncludeInBuild { get; set; }
    }
}
