/*
 * Contract for an event log keyed by source and source id. Info, Warning and Error write records
 * with optional details and extra sources, and GetRecords pages them from a start row key.
 */
using Landedex.Models;

namespace Landedex.Services;

public interface IEventLogService
{
    Task<IList<EventLogRecord>> GetRecords(EventLogSource source, object sourceId, string startRowKey, int recordsCount);
    void Info(EventLogSource source, object sourceId, string message, object details = null, params AddSource[] addSources);
    void Warning(EventLogSource source, object sourceId, string message, object details = null, params AddSource[] addSources);
    void Error(EventLogSource source, object sourceId, string message, object details = null, params AddSource[] addSources);
}
