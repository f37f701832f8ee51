/*
 * Stores a message keyed by a 36-character id, together with its required queue name, its
 * scheduled enqueue time, and its body and properties as strings.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class QueueMessage
    {
        [Key]
        [StringLength(36)]
        public string MessageId { get; set; }

        [StringLength(50)]
        [Required]
        public string QueueName { get; set; }

        public DateTimeOffset ScheduledEnqueue { get; set; }

        public string Body { get; set; }

        public string Properties { get; set; }
    }
}
