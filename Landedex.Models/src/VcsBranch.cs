/*
 * Carries just a branch name as a single string property.
 */
namespace Landedex.Models
{
    public class VcsBranch
    {
        public string Name { get; set; }
    }
}
