/*
 * An exception that carries only a message and adds no members beyond System.Exception.
 */
namespace Landedex.Services
{
    public class CloudFileNotFoundException : System.Exception
    {
        public CloudFileNotFoundException(string message) : base(message)
        {
        }
    }
}
