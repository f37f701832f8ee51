/*
 * Contract for a server component whose only member is Start.
 */
namespace Landedex.BuildAgent
{
    public interface IApiServer
    {
        void Start();
    }    
}
