using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Landedex.Repositories;
using Newtonsoft.Json;

namespace Landedex.Services
{
    /// <summary>
    /// Queues held in this process for a single server. A message stays hidden until its scheduled
    /// enqueue time, a received message stays locked until it is completed or abandoned, and an
    /// abandoned message goes back to its place in the queue. A topic is the queue of the same name.
    /// A message sent for later is also kept as a QueueMessages row until it leaves the queue, and
    /// a queue's pump, when it starts, takes in the rows of that queue, so such messages outlive a
    /// restart. Access policies, idle deletion and partitioning are ignored.
    /// </summary>
    public class MemoryQueueingService : IQueueingService, IDisposable
    {
        // As on Service Bus, a message delivered this many times without being completed is dropped.
        private const int MAX_DELIVERY_COUNT = 10;

        private const string ALREADY_SETTLED = "The message has already been completed or abandoned.";

        private ConcurrentDictionary<string, MemoryQueue> queues = new ConcurrentDictionary<string, MemoryQueue>(StringComparer.OrdinalIgnoreCase);

        private CancellationTokenSource stopping = new CancellationTokenSource();

        private ILifetimeScope parentScope;

        public MemoryQueueingService(ILifetimeScope parentScope)
        {
            this.parentScope = parentScope;
        }

        public Task<bool> QueueExistsAsync(string queueName)
        {
            return Task.FromResult(queues.ContainsKey(queueName));
        }

        public Task<Queue> CreateQueueAsync(string queueName, SharedAccessPolicy[] accessPolicies = null, TimeSpan? deleteOnIdle = null, bool? enablePartitioning = false)
        {
            var queue = new MemoryQueue(queueName, this);

            if (!queues.TryAdd(queueName, queue))
            {
                throw new QueueAlreadyExistsException("Queue already exists.", null);
            }

            return Task.FromResult(new Queue { Name = queueName, Created = queue.Created, MessageCount = 0 });
        }

        /// <summary>
        /// The queue's stored rows come in once, when its first pump is made.
        /// </summary>
        public IQueuePump GetQueuePump(string queueName)
        {
            var queue = GetQueue(queueName, "Queue does not exist.");

            if (!queue.Restored)
            {
                using (var scope = parentScope.BeginLifetimeScope())
                {
                    foreach (var row in scope.Resolve<IQueueMessageRepository>().GetMany(m => m.QueueName == queue.Name).ToList())
                    {
                        queue.Restore(new StoredMessage
                        {
                            MessageId = row.MessageId,
                            Body = row.Body,
                            Properties = JsonUtility.Deserialize<Dictionary<string, string[]>>(row.Properties).ToDictionary(p => p.Key, p => p.Value == null ? null : JsonConvert.DeserializeObject(p.Value[1], Type.GetType(p.Value[0]))),
                            VisibleUtc = row.ScheduledEnqueue.UtcDateTime,
                            ExpiresUtc = DateTime.MaxValue,
                            Kept = true
                        });
                    }
                }
                queue.Restored = true;
            }

            return new QueuePump(queue, stopping.Token);
        }

        /// <summary>
        /// The body is stored as JSON, so the receiver gets a copy; a time to live counts from the
        /// time the message becomes visible.
        /// </summary>
        public Task SendMessageAsync(string queueOrTopicName, bool isTopic, object body, IDictionary<string, object> properties, TimeSpan? timeToLive = null, DateTime? scheduledEnqueueTimeUtc = null)
        {
            var queue = GetQueue(queueOrTopicName, isTopic ? "Topic does not exist." : "Queue does not exist.");

            var visibleUtc = scheduledEnqueueTimeUtc ?? DateTime.UtcNow;

            var message = new StoredMessage
            {
                MessageId = Guid.NewGuid().ToString("N"),
                Body = body != null ? JsonUtility.Serialize(body, false) : null,
                Properties = properties != null ? new Dictionary<string, object>(properties) : new Dictionary<string, object>(),
                VisibleUtc = visibleUtc,
                ExpiresUtc = timeToLive.HasValue ? visibleUtc.Add(timeToLive.Value) : DateTime.MaxValue
            };

            if (scheduledEnqueueTimeUtc > DateTime.UtcNow)
            {
                // Each property is kept with its type name, so it comes back as the type it was sent.
                using (var scope = parentScope.BeginLifetimeScope())
                {
                    scope.Resolve<IQueueMessageRepository>().Add(new Landedex.Entities.QueueMessage
                    {
                        MessageId = message.MessageId,
                        QueueName = queue.Name,
                        ScheduledEnqueue = new DateTimeOffset(visibleUtc.Ticks, TimeSpan.Zero),
                        Body = message.Body,
                        Properties = JsonUtility.Serialize(message.Properties.ToDictionary(p => p.Key, p => p.Value == null ? null : new[] { p.Value.GetType().FullName, JsonUtility.Serialize(p.Value, false) }), false)
                    });
                    scope.Resolve<IUnitOfWork>().Commit();
                }
                message.Kept = true;
            }

            queue.Enqueue(message);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Stops the pumps; callbacks already running are left to finish.
            stopping.Cancel();
        }

        /// <summary>
        /// Deletes the row of a kept message that has left its queue.
        /// </summary>
        private void Forget(StoredMessage message)
        {
            if (!message.Kept)
                return;

            using (var scope = parentScope.BeginLifetimeScope())
            {
                scope.Resolve<IQueueMessageRepository>().Delete(m => m.MessageId == message.MessageId);
                scope.Resolve<IUnitOfWork>().Commit();
            }
        }

        private MemoryQueue GetQueue(string name, string notFoundMessage)
        {
            MemoryQueue queue;

            if (!queues.TryGetValue(name, out queue))
            {
                throw new QueueNotFoundException(notFoundMessage, null);
            }

            return queue;
        }

        private class StoredMessage
        {
            public string MessageId;
            public long SequenceNumber;
            public string Body;
            public Dictionary<string, object> Properties;
            public DateTime VisibleUtc;
            public DateTime ExpiresUtc;
            public int DeliveryCount;
            // Whether a QueueMessages row holds it.
            public bool Kept;
            // The delivery that holds the lock, null while the message waits in the queue.
            public QueueMessage LockedBy;
        }

        private class MemoryQueue
        {
            private List<StoredMessage> messages = new List<StoredMessage>();
            private long lastSequenceNumber;
            private TaskCompletionSource<bool> changed = NewSignal();
            private MemoryQueueingService service;

            public string Name { get; }
            public DateTime Created { get; } = DateTime.UtcNow;
            public bool Restored { get; set; }

            public MemoryQueue(string name, MemoryQueueingService service)
            {
                Name = name;
                this.service = service;
            }

            public void Enqueue(StoredMessage message)
            {
                lock (messages)
                {
                    message.SequenceNumber = ++lastSequenceNumber;
                    messages.Add(message);
                    Signal();
                }
            }

            /// <summary>
            /// Takes in a stored row unless its message is already here.
            /// </summary>
            public void Restore(StoredMessage message)
            {
                lock (messages)
                {
                    if (!messages.Any(m => m.MessageId == message.MessageId))
                    {
                        message.SequenceNumber = ++lastSequenceNumber;
                        messages.Add(message);
                        Signal();
                    }
                }
            }

            /// <summary>
            /// Waits for the first unlocked message whose time has come and locks it for the caller.
            /// </summary>
            public async Task<QueueMessage> ReceiveAsync(CancellationToken token)
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();

                    Task signal;
                    TimeSpan wait;

                    lock (messages)
                    {
                        var now = DateTime.UtcNow;

                        foreach (var expired in messages.Where(m => m.LockedBy == null && m.ExpiresUtc <= now).ToList())
                        {
                            messages.Remove(expired);
                            service.Forget(expired);
                            Trace.TraceWarning("Memory queueing service - message {0} in '{1}' queue expired", expired.MessageId, Name);
                        }

                        var next = messages.FirstOrDefault(m => m.LockedBy == null && m.VisibleUtc <= now);

                        if (next != null)
                        {
                            next.DeliveryCount++;
                            next.LockedBy = new QueueMessage(this, next);

                            return next.LockedBy;
                        }

                        var due = messages.Where(m => m.LockedBy == null).Select(m => m.VisibleUtc).DefaultIfEmpty(DateTime.MaxValue).Min();

                        // Long waits are cut to a day and the check simply runs again.
                        wait = due == DateTime.MaxValue ? Timeout.InfiniteTimeSpan : TimeSpan.FromTicks(Math.Min((due - now).Ticks, TimeSpan.TicksPerDay));
                        signal = changed.Task;
                    }

                    using (var delayCancellation = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        await Task.WhenAny(signal, Task.Delay(wait, delayCancellation.Token));
                        delayCancellation.Cancel();
                    }
                }
            }

            /// <summary>
            /// Completing or abandoning returns false when the delivery no longer holds the lock.
            /// </summary>
            public bool Complete(QueueMessage delivery)
            {
                lock (messages)
                {
                    if (!ReleaseLock(delivery))
                        return false;

                    messages.Remove(delivery.Stored);
                }

                service.Forget(delivery.Stored);

                return true;
            }

            public bool Abandon(QueueMessage delivery, IDictionary<string, object> propertiesToModify)
            {
                lock (messages)
                {
                    if (!ReleaseLock(delivery))
                        return false;

                    var stored = delivery.Stored;

                    if (propertiesToModify != null)
                    {
                        foreach (var key in propertiesToModify.Keys)
                        {
                            stored.Properties[key] = propertiesToModify[key];
                        }
                    }

                    if (stored.DeliveryCount >= MAX_DELIVERY_COUNT)
                    {
                        messages.Remove(stored);
                        service.Forget(stored);
                        Trace.TraceWarning("Memory queueing service - message {0} in '{1}' queue dropped after {2} deliveries", stored.MessageId, Name, stored.DeliveryCount);
                    }

                    Signal();

                    return true;
                }
            }

            private bool ReleaseLock(QueueMessage delivery)
            {
                if (delivery.Stored.LockedBy != delivery)
                    return false;

                delivery.Stored.LockedBy = null;

                return true;
            }

            private void Signal()
            {
                var previous = changed;
                changed = NewSignal();
                previous.TrySetResult(true);
            }

            private static TaskCompletionSource<bool> NewSignal()
            {
                return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        /// <summary>
        /// Receives from one queue and runs up to maxConcurrentCalls callbacks at a time.
        /// </summary>
        private class QueuePump : IQueuePump
        {
            private MemoryQueue queue;
            private CancellationToken stopping;

            public QueuePump(MemoryQueue queue, CancellationToken stopping)
            {
                this.queue = queue;
                this.stopping = stopping;
            }

            /// <summary>
            /// A callback that throws has its message abandoned, unless it settled it, and the
            /// exception passed to onException; with autoComplete true, one that returns completes
            /// its message unless it settled it.
            /// </summary>
            public void OnMessageAsync(Func<IQueueMessage, Task> callback, Action<Exception> onException = null, bool autoComplete = true, int maxConcurrentCalls = 1)
            {
                Task.Run(() => Pump(callback, onException, autoComplete, Math.Max(maxConcurrentCalls, 1)));
            }

            private async Task Pump(Func<IQueueMessage, Task> callback, Action<Exception> onException, bool autoComplete, int maxConcurrentCalls)
            {
                var calls = new SemaphoreSlim(maxConcurrentCalls);

                while (true)
                {
                    QueueMessage message;

                    try
                    {
                        await calls.WaitAsync(stopping);
                        message = await queue.ReceiveAsync(stopping);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await callback(message);

                            if (autoComplete)
                            {
                                queue.Complete(message);
                            }
                        }
                        catch (Exception ex)
                        {
                            queue.Abandon(message, null);

                            onException?.Invoke(ex);
                        }
                        finally
                        {
                            calls.Release();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// One delivery of a stored message; it can settle the message only while it holds the lock.
        /// </summary>
        private class QueueMessage : IQueueMessage
        {
            private MemoryQueue queue;

            public StoredMessage Stored { get; }

            public string MessageId { get { return Stored.MessageId; } }

            public long SequenceNumber { get { return Stored.SequenceNumber; } }

            public IDictionary<string, object> Properties { get { return Stored.Properties; } }

            public QueueMessage(MemoryQueue queue, StoredMessage stored)
            {
                this.queue = queue;
                Stored = stored;
            }

            public T GetBody<T>()
            {
                // A message sent without a body yields default(T).
                if (string.IsNullOrEmpty(Stored.Body))
                    return default(T);

                return JsonUtility.Deserialize<T>(Stored.Body);
            }

            public Task AbandonAsync(IDictionary<string, object> propertiesToModify = null)
            {
                if (!queue.Abandon(this, propertiesToModify))
                    throw new InvalidOperationException(ALREADY_SETTLED);

                return Task.CompletedTask;
            }

            public Task CompleteAsync()
            {
                if (!queue.Complete(this))
                    throw new InvalidOperationException(ALREADY_SETTLED);

                return Task.CompletedTask;
            }
        }
    }
}
