/*
 * A WiX project with its output name and output type.
 */
namespace Landedex.BuildAgent.Models
{
    public class WixProject : VsProject
    {
        public string OutputName { get; set; }
        public string OutputType { get; set; }
    }
}
