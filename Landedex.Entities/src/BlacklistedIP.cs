/*
 * Lists blocked IP addresses, one row per address, keyed by address text of at most 16 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class BlacklistedIP
    {
        [Key]
        [StringLength(16)]
        public string Address { get; set; }
    }
}
