namespace Landedex
{
    public static class StringExtensions
    {
        /// <summary>
        /// The name with its first letter in lower case, as the server's JSON names go: "Warning"
        /// gives "warning", "NotRunnable" gives "notRunnable".
        /// </summary>
        public static string Camelize(this string value)
        {
            return value.Length == 0 ? value : char.ToLowerInvariant(value[0]) + value.Substring(1);
        }
    }
}
