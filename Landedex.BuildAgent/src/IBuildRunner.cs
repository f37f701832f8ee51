/*
 * Contract for a runner whose single member, Start, takes no arguments.
 */
namespace Landedex.BuildAgent
{
    public interface IBuildRunner
    {
        void Start();
    }
}
