/*
 * Holds a named system setting with a type name, both capped at 128 characters, and an unbounded
 * string value.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class SystemSetting
    {
        [StringLength(128)]
        public string Name { get; set; }

        [StringLength(128)]
        public string Type { get; set; }

        public string Value { get; set; }
    }
}
