/*
 * Carries YAML text together with the file name it belongs to.
 */
namespace Landedex.Models
{
    public class YamlFromRepo
    {
        public string YamlContent { get; set; }
        public string YamlFileName { get; set; }
    }
}
