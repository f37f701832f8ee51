/*
 * Lowercase string constants for the exclude and include branch modes.
 */
namespace Landedex.BuildAgent.Models
{
    public class BranchesMode
    {
        public const string Exclude = "exclude";
        public const string Include = "include";
    }
}
