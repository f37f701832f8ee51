namespace Landedex
{
    /// <summary>
    /// Thrown when a resource is added under a name or key that is already taken.
    /// </summary>
    public class ResourceAlreadyExistsException : System.Exception
    {
        public ResourceAlreadyExistsException(string message) : base(message)
        {
        }
    }
}
