/*
 * Storage backend that reads event log records by partition and row key and writes records in
 * batches.
 */
using Landedex.Models;

namespace Landedex.Services;

public interface IEventLogStorageService
{
    Task<IList<EventLogRecord>> GetRecords(string partitionKey, string startRowKey, int recordsCount);
    Task Write(IEnumerable<EventLogRecord> records);
}
