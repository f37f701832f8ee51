/*
 * Names three Docker image operating systems: Windows, Linux and Darwin.
 */
namespace Landedex.Models
{
    public enum DockerImageOs
    {
        Windows,
        Linux,
        Darwin
    }
}
