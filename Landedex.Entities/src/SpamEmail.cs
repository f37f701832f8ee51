/*
 * Lists email domains, up to 100 characters each, keyed by domain name.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class SpamEmail
    {
        [Key]
        [StringLength(100)]
        public string Domain { get; set; }
    }
}
