// Stand-in for the Owin package (Owin.IAppBuilder), which is not served here.
// Only the member the callers reach is kept: Use, through which a host's pipeline is assembled.
namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(object middleware, params object[] args);
    }
}
