namespace Landedex
{
    /// <summary>
    /// Thrown when a project's YAML configuration cannot be read.
    /// </summary>
    public class YamlParseException : System.Exception
    {
        public YamlParseException(string message) : base(message)
        {
        }
    }
}
