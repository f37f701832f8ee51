/*
 * Lists email domains keyed by name, up to 100 characters each, and gives each a Disposable flag
 * and a Sha1 flag.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class FreeEmail
    {
        [Key]
        [StringLength(100)]
        public string Domain { get; set; }
        public bool Disposable { get; set; }
        public bool Sha1 { get; set; }
    }
}
