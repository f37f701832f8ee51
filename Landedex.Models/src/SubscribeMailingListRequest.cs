/*
 * Request to set the subscription state for a named mailing list; both properties carry the
 * Required attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class SubscribeMailingListRequest
    {
        [Required]
        public bool IsSubscribed { get; set; }
        [Required]
        public string Mailinglist { get; set; }
    }
}
