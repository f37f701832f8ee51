/*
 * Platform names as string constants; unlike the status values, these are capitalized.
 */
namespace Landedex.Models;

public class BuildPlatform
{
    public const string Windows = "Windows";
    public const string Linux = "Linux";
    public const string OSX = "OSX";
}
