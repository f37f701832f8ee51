/*
 * String constants naming the operating systems a build can target.
 */
namespace Landedex.BuildAgent.Models
{
    public class BuildPlatform
    {
        public const string Windows = "Windows";
        public const string Linux = "Linux";
        public const string OSX = "OSX";
        public const string FreeBSD = "FreeBSD";
    }
}
