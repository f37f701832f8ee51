/*
 * Implements IQueueingService on Azure Service Bus. Management calls such as the existence check
 * and queue creation each build a fresh ManagementClient. Sends and pumps reuse QueueClient and
 * TopicClient instances, which are cached by entity name in a concurrent dictionary. The
 * connection string is read from application settings on first use, not at construction. Bodies
 * are JSON-serialized to UTF-8 bytes on send, and QueueMessage decodes them the same way on
 * receive. Received messages are completed or abandoned through the lock token on the client that
 * received them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Services;
using Microsoft.Azure.ServiceBus;
using Microsoft.Azure.ServiceBus.Management;

namespace Landedex.QueueingService.AzureServiceBus
{
    public class QueueingService : IQueueingService
    {
        /// <summary>
        /// Lazy defers reading the setting until the first Service Bus call, so constructing this
        /// singleton does not touch settings.
        /// </summary>
        private readonly Lazy<string> _sbConnectionString;

        private string SbConnectionString
        {
            get { return _sbConnectionString.Value; }
        }

        /// <summary>
        /// Queue and topic lookups share this one cache, keyed only by entity name; entries are
        /// added here but never removed.
        /// </summary>
        private ConcurrentDictionary<string, ClientEntity> clients = new ConcurrentDictionary<string, ClientEntity>();

        private IApplicationSettings appSettings;

        public QueueingService(IApplicationSettings appSettings)
        {
            this.appSettings = appSettings;

            _sbConnectionString =
                new Lazy<string>(() => appSettings.GetSetting("Messaging.ServiceBusConnectionString"));
        }

        public async Task<bool> QueueExistsAsync(string queueName)
        {
            var manager = new ManagementClient(SbConnectionString);

            var exists = await manager.QueueExistsAsync(queueName);

            return exists;
        }

        /// <summary>
        /// Builds a QueueDescription, creates the queue, then makes a second call for runtime info
        /// to fill the returned message count and creation time. enablePartitioning defaults to
        /// false, so partitioning is explicitly turned off unless the caller passes true; passing
        /// null leaves the SDK default.
        /// </summary>
        public async Task<Services.Queue> CreateQueueAsync(string queueName, SharedAccessPolicy[] accessPolicies = null, TimeSpan? deleteOnIdle = default(TimeSpan?), bool? enablePartitioning = false)
        {
            var qd = new QueueDescription(queueName);

            if (enablePartitioning.HasValue)
                qd.EnablePartitioning = enablePartitioning.Value;

            if (deleteOnIdle.HasValue)
                qd.AutoDeleteOnIdle = deleteOnIdle.Value;

            if (accessPolicies != null)
            {
                foreach (var policy in accessPolicies)
                {
                    // Permissions are converted by name, so each permission's ToString text must
                    // match an AccessRights member: a permission whose text is "Send" becomes
                    // AccessRights.Send, and any other text makes Enum.Parse throw.
                    var rights = policy.Permissions.Select(p => (AccessRights)Enum.Parse(typeof(AccessRights), p.ToString()));
                    // Only the policy's name and primary key are passed to the rule; no secondary
                    // key is set here.
                    var authRule = new SharedAccessAuthorizationRule(policy.Name, policy.PrimaryKey, rights);
                    qd.AuthorizationRules.Add(authRule);
                }
            }

            var manager = new ManagementClient(SbConnectionString);

            try
            {
                qd = await manager.CreateQueueAsync(qd);
            }
            catch (MessagingEntityAlreadyExistsException ex)
            {
                // Callers see the service-layer QueueAlreadyExistsException with the SDK exception
                // as its inner exception; other creation failures propagate unchanged.
                throw new QueueAlreadyExistsException("Queue already exists.", ex);
            }

            // The returned Name comes from the path on the created description, while the count
            // and timestamp come from this runtime lookup.
            var qr = await manager.GetQueueRuntimeInfoAsync(queueName);

            return new Services.Queue
            {
                Name = qd.Path,
                MessageCount = qr.MessageCount,
                Created = qr.CreatedAt
            };
        }

        public IQueuePump GetQueuePump(string queueName)
        {
            // The pump uses the cached QueueClient, so sending and receiving for the same name
            // share one client.
            return new QueuePump(GetQueueClient(queueName));
        }

        public async Task SendMessageAsync(string queueOrTopicName, bool isTopic, object body, IDictionary<string, object> properties, TimeSpan? timeToLive = default(TimeSpan?), DateTime? scheduledEnqueueTimeUtc = default(DateTime?))
        {
            // A null body produces a message with a null body, which QueueMessage.GetBody later
            // turns into default(T).
            var message = new Microsoft.Azure.ServiceBus.Message(body != null ? System.Text.Encoding.UTF8.GetBytes(JsonUtility.Serialize(body, false)) : null);

            var propString = default(string);

            if (properties != null)
            {
                // Used only for trace text: properties {a=1, b=null} become "a=1, b=".
                propString = string.Join(", ", properties.Select(p => p.Key + "=" + (p.Value != null ? p.Value.ToString() : "")).ToArray());
            }

            var messageDetails = string.Format("sending message to '{0}' queue ({1}), ttl={2}, scheduled={3}", queueOrTopicName, propString, timeToLive.HasValue ? timeToLive.Value.ToString() : "", scheduledEnqueueTimeUtc.HasValue ? scheduledEnqueueTimeUtc.ToString() : "");

            // Timing covers client lookup or creation as well as the send itself.
            var sw = Stopwatch.StartNew();

            Trace.TraceInformation("Azure queueing service - {0}", messageDetails);

            if (timeToLive.HasValue)
                message.TimeToLive = timeToLive.Value;

            if (scheduledEnqueueTimeUtc.HasValue)
                message.ScheduledEnqueueTimeUtc = scheduledEnqueueTimeUtc.Value;

            if (properties != null)
            {
                foreach (var key in properties.Keys)
                {
                    // Each caller property is copied into the message's user properties,
                    // overwriting by key.
                    message.UserProperties[key] = properties[key];
                }
            }

            // isTopic selects both the client type and the cache path. A missing entity becomes
            // QueueNotFoundException in both branches, and only the message text tells them apart.
            if (isTopic)
            {
                try
                {
                    await GetTopicClient(queueOrTopicName).SendAsync(message);
                }
                catch (MessagingEntityNotFoundException ex)
                {
                    throw new QueueNotFoundException("Topic does not exist.", ex);
                }
            }
            else
            {
                try
                {
                    await GetQueueClient(queueOrTopicName).SendAsync(message);
                }
                catch (MessagingEntityNotFoundException ex)
                {
                    throw new QueueNotFoundException("Queue does not exist.", ex);
                }
            }

            sw.Stop();

            // Written only when the send succeeds; an exception skips this trace.
            Trace.TraceInformation("Azure queueing service - finished {0} in {1} ms", messageDetails, sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Returns the cached client for the name or creates one in PeekLock mode. In that mode a
        /// received message stays locked until it is completed or abandoned, either through
        /// QueueMessage or by the pump's autoComplete.
        /// </summary>
        private QueueClient GetQueueClient(string queueName)
        {
            var key = queueName;

            QueueClient queueClient = null;

            if (clients.ContainsKey(key))
            {
                queueClient = clients[key] as QueueClient;
            }
            else
            {
                queueClient = new QueueClient(SbConnectionString, queueName, ReceiveMode.PeekLock);
                clients.TryAdd(key, queueClient);
            }

            return queueClient;
        }

        /// <summary>
        /// Mirrors GetQueueClient for topics, using the same shared cache and keying by name.
        /// </summary>
        private TopicClient GetTopicClient(string topicName)
        {
            var key = topicName;

            TopicClient queueClient = null;

            if (clients.ContainsKey(key))
            {
                queueClient = clients[key] as TopicClient;
            }
            else
            {
                queueClient = new TopicClient(SbConnectionString, topicName);
                clients.TryAdd(key, queueClient);
            }

            return queueClient;
        }

        /// <summary>
        /// Connects a caller's message callback to one QueueClient through the SDK's message
        /// handler.
        /// </summary>
        public class QueuePump : IQueuePump
        {
            private QueueClient _client;
            private Action<Exception> _onException;

            public QueuePump(QueueClient client)
            {
                _client = client;
            }

            /// <summary>
            /// Registration is synchronous and returns at once, and messages arrive later on SDK
            /// threads. maxConcurrentCalls caps parallel callbacks, so the default of 1 means one
            /// at a time. With autoComplete true, the SDK completes the message after the
            /// callback's task finishes without throwing.
            /// </summary>
            public void OnMessageAsync(Func<IQueueMessage, Task> callback, Action<Exception> onException = null, bool autoComplete = true, int maxConcurrentCalls = 1)
            {
                // Stored in a field because ExceptionReceivedHandler is an instance method passed
                // to the options and reads it later.
                _onException = onException;

                var messageOptions = new MessageHandlerOptions(ExceptionReceivedHandler)
                {
                    MaxConcurrentCalls = maxConcurrentCalls,
                    AutoComplete = autoComplete
                };

                _client.RegisterMessageHandler(
                    (message, cancellationToken) =>
                    {
                        // The wrapper carries the same client, so CompleteAsync and AbandonAsync
                        // use the lock token on the client that received the message.
                        var msg = new QueueMessage(_client, message);

                        return callback(msg);
                    }, messageOptions);
            }

            /// <summary>
            /// Receive errors go to the optional onException callback; when none is set, or the
            /// event has no exception, they are dropped.
            /// </summary>
            private Task ExceptionReceivedHandler(ExceptionReceivedEventArgs e)
            {
                if (_onException != null && e.Exception != null)
                {
                    _onException(e.Exception);
                }

                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Exposes one received Service Bus message through IQueueMessage and settles it through
        /// the receiving client.
        /// </summary>
        public class QueueMessage : IQueueMessage, IDisposable
        {
            private QueueClient _client;
            private Microsoft.Azure.ServiceBus.Message _brokeredMessage;

            public Microsoft.Azure.ServiceBus.Message BrokeredMessage
            {
                get
                {
                    return _brokeredMessage;
                }
            }

            public string MessageId
            {
                get
                {
                    return _brokeredMessage.MessageId;
                }
            }

            public long SequenceNumber
            {
                get
                {
                    return _brokeredMessage.SystemProperties.SequenceNumber;
                }
            }

            public IDictionary<string, object> Properties
            {
                get
                {
                    return _brokeredMessage.UserProperties;
                }
            }

            public QueueMessage(QueueClient client, Microsoft.Azure.ServiceBus.Message brokeredMessage)
            {
                _client = client;
                _brokeredMessage = brokeredMessage;
            }

            /// <summary>
            /// Decodes the body the way SendMessageAsync encodes it, as UTF-8 JSON. A null or empty
            /// body yields default(T), for example null for a class or 0 for int.
            /// </summary>
            public T GetBody<T>()
            {
                if (_brokeredMessage.Body == null || _brokeredMessage.Body.Length == 0)
                    return default(T);

                return JsonUtility.Deserialize<T>(System.Text.Encoding.UTF8.GetString(_brokeredMessage.Body));
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// Releases the lock so the message can be delivered again. Any given properties are
            /// passed along with the abandon to modify the message's properties.
            /// </summary>
            public async Task AbandonAsync(IDictionary<string, object> propertiesToModify = null)
            {
                if (propertiesToModify != null)
                {
                    await _client.AbandonAsync(_brokeredMessage.SystemProperties.LockToken, propertiesToModify);
                }
                else
                {
                    await _client.AbandonAsync(_brokeredMessage.SystemProperties.LockToken);
                }
            }

            /// <summary>
            /// Settles the message with the receiving client by lock token, which exists only
            /// because the client uses PeekLock.
            /// </summary>
            public async Task CompleteAsync()
            {
                await _client.CompleteAsync(_brokeredMessage.SystemProperties.LockToken);
            }
        }
    }
}
