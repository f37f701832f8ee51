/*
 * Registers a callback for incoming queue messages. autoComplete defaults to true and
 * maxConcurrentCalls defaults to 1.
 */
using System;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IQueuePump
{
    void OnMessageAsync(Func<IQueueMessage, Task> callback, Action<Exception> onException = null, bool autoComplete = true, int maxConcurrentCalls = 1);
}
