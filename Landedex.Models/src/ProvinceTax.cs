/*
 * Tax entry for a province: a tax name, a whole-number percentage and a message.
 */
namespace Landedex.Models
{
    public class ProvinceTax
    {
        public string Province { get; set; }
        public string TaxName { get; set; }
        public int TaxPercentage { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Leaves every property null or 0, so values must be set afterwards through the setters.
        /// </summary>
        public ProvinceTax()
        {
        }

        /// <summary>
        /// Assigns each argument to its property with no checks, so null strings or a negative
        /// percentage are stored as given.
        /// </summary>
        public ProvinceTax(string province, string taxName, int percentage, string message)
        {
            Province = province;
            TaxName = taxName;
            TaxPercentage = percentage;
            Message = message;
        }
    }
}
