/*
 * Validation outcome with an error message and the line and column of the error.
 */
namespace Landedex.Models
{
    public class YamlValidationResults
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
    }
}
