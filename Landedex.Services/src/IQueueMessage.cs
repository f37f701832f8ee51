/*
 * Wraps one received queue message: its id, sequence number and properties, a typed read of its
 * body, and abandoning it, optionally with changed properties, or completing it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IQueueMessage
{
    string MessageId { get; }
    long SequenceNumber { get; }
    IDictionary<string, object> Properties { get; }

    T GetBody<T>();
    Task AbandonAsync(IDictionary<string, object> propertiesToModify = null);
    Task CompleteAsync();
}
