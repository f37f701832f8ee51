/*
 * Card summary with Last4, the holder name, and the expiry month and year, all held as strings
 * rather than numbers.
 */
namespace Landedex.Models
{
    public class CreditCardModel
    {
        public string Last4 { get; set; }
        public string Name { get; set; }
        public string ExpirationMonth { get; set; }
        public string ExpirationYear { get; set; }
    }
}
