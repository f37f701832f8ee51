namespace Landedex.Services
{
    /// <summary>
    /// Thrown when a message is sent to a queue or topic that does not exist.
    /// </summary>
    public class QueueNotFoundException : System.Exception
    {
        public QueueNotFoundException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
