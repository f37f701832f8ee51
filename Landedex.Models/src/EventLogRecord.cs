/*
 * One event log entry keyed by PartitionKey and RowKey, with a category from EventLogCategory, a
 * message, details and a timestamp.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class EventLogRecord
    {
        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
