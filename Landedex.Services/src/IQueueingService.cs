/*
 * Checks for and creates queues and gets a pump for receiving from a queue. It sends a message to
 * a queue or a topic with properties and optionally a time to live and a scheduled enqueue time in
 * UTC. When a queue is created, partitioning defaults to false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IQueueingService
{
    Task<bool> QueueExistsAsync(string queueName);
    Task<Queue> CreateQueueAsync(string queueName, SharedAccessPolicy[] accessPolicies = null, TimeSpan? deleteOnIdle = null, bool? enablePartitioning = false);
    IQueuePump GetQueuePump(string queueName);

    Task SendMessageAsync(string queueOrTopicName, bool isTopic, object body, IDictionary<string, object> properties, TimeSpan? timeToLive = null, DateTime? scheduledEnqueueTimeUtc = null);
}
