/*
 * Maps one log entry to the EventLog table, with PartitionKey, RowKey and Category capped at 50,
 * 30 and 15 characters, and Message and Details unbounded.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    [Table("EventLog")]
    public class EventLog
    {
        [StringLength(50)]
        public string PartitionKey { get; set; }

        [StringLength(30)]
        public string RowKey { get; set; }

        [StringLength(15)]
        public string Category { get; set; }

        public string Message { get; set; }

        public string Details { get; set; }
    }
}
