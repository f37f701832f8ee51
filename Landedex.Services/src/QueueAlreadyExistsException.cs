namespace Landedex.Services
{
    /// <summary>
    /// Thrown when a queue is created under a name that is already taken.
    /// </summary>
    public class QueueAlreadyExistsException : System.Exception
    {
        public QueueAlreadyExistsException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
