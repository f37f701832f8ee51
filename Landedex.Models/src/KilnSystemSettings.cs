/*
 * Holds only the allowed webhook IP string for Kiln.
 */
namespace Landedex.Models
{
    public class KilnSystemSettings
    {
        public string WebhookAllowedIPs { get; set; }
    }
}
