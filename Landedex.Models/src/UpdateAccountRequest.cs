/*
 * Account update with a required name and an optional time zone id string.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class UpdateAccountRequest
    {
        [Required]
        public string Name { get; set; }
        public string TimeZoneId { get; set; }
	}
}
