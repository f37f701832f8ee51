/*
 * Provides queueing over RabbitMQ through one lazily opened connection and channel that every
 * operation shares, serialized by _channelLock. Each queue name is declared on first use as a
 * durable queue bound to its own delayed-message exchange, and the name is then recorded so the
 * declaration runs once per instance. Sending wraps the body and caller properties in a
 * RabbitMessage envelope and publishes it as UTF-8 JSON, either straight to the queue or through
 * the delayed exchange when a schedule time is given. QueuePump attaches a consumer that wraps
 * each delivery in a QueueMessage, which unpacks the envelope and acks or nacks on the same
 * channel under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Landedex.Services;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Landedex.QueueingService.RabbitMQ
{
    /// <summary>
    /// JSON envelope written to and read back from the broker: a generated id, caller properties as
    /// headers, and the untyped body.
    /// </summary>
    public class RabbitMessage
    {
        public string MessageId { get; set; }
        public Dictionary<string, object> Headers { get; set; }
        public object Body { get; set; }

        public RabbitMessage()
        {
            // Starts empty so SendMessageAsync can copy properties in without a null check.
            Headers = new Dictionary<string, object>();
        }
    }

    public class QueueingService : IQueueingService, IDisposable
    {
        private string connectionString = null;
        private IApplicationSettings appSettings;
        private IConnection _connection;
        /// <summary>
        /// Built on first read of Channel, which also opens _connection; with PublicationOnly,
        /// concurrent first reads may each run the factory and only one channel is kept.
        /// </summary>
        private readonly Lazy<IModel> _channel;
        private IModel Channel { get { return this._channel.Value; } }
        /// <summary>
        /// The same object is handed to every QueuePump and QueueMessage, so publishes, consumer
        /// setup, acks and nacks on the one channel never overlap.
        /// </summary>
        private object _channelLock = new object();
        private object _initQueueLock = new object();
        /// <summary>
        /// A name is added only after its queue, exchange and binding are declared, so a failed
        /// declaration is retried on the next use.
        /// </summary>
        private Dictionary<string, bool> _initializedQueues = new Dictionary<string, bool>();

        public QueueingService(IApplicationSettings appSettings)
        {
            this.appSettings = appSettings;
            this.connectionString = appSettings.GetSetting("Messaging.RabbitMQConnectionString");
            this._channel = new Lazy<IModel>(() =>
            {
                var factory = new ConnectionFactory() { Uri = new Uri(this.connectionString) };
                this._connection = factory.CreateConnection();

                return this._connection.CreateModel();
            }, System.Threading.LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Reflects only the queues this instance has declared; a queue that exists on the broker
        /// but was not declared here reads as false.
        /// </summary>
        public Task<bool> QueueExistsAsync(string queueName)
        {
            lock (this._initQueueLock)
            {
                return Task.FromResult(this._initializedQueues.ContainsKey(queueName));
            }
        }

        /// <summary>
        /// Access policies, idle deletion and partitioning are not read; creation is the same
        /// declaration as any first use, stamped with the current UTC time.
        /// </summary>
        public Task<Queue> CreateQueueAsync(string queueName, SharedAccessPolicy[] accessPolicies = null, TimeSpan? deleteOnIdle = null, bool? enablePartitioning = false)
        {
            this.InitializeQueue(queueName);

            return Task.FromResult(new Queue() { Name = queueName, Created = DateTime.UtcNow });
        }

        public IQueuePump GetQueuePump(string queueName)
        {
            this.InitializeQueue(queueName);

            // The pump shares this service's channel and lock, so its consumer work is serialized
            // with the service's publishes.
            return new QueuePump(this.Channel, queueName, this._channelLock);
        }

        /// <summary>
        /// isTopic is not read, so the name is always handled as a queue.
        /// </summary>
        public Task SendMessageAsync(string queueOrTopicName, bool isTopic, object body, IDictionary<string, object> properties, TimeSpan? timeToLive = null, DateTime? scheduledEnqueueTimeUtc = null)
        {
            this.InitializeQueue(queueOrTopicName);

            var rabbitMessage = new RabbitMessage()
            {
                MessageId = Guid.NewGuid().ToString(),
                Body = body
            };

            // Properties travel as headers inside the JSON envelope, not as RabbitMQ message
            // headers.
            if (properties != null && properties.Count > 0)
            {
                foreach (string key in properties.Keys)
                {
                    rabbitMessage.Headers[key] = properties[key];
                }
            }

            // Have to serialize it to a string first
            string messageJson = Newtonsoft.Json.JsonConvert.SerializeObject(rabbitMessage);
            byte[] bytes = Encoding.UTF8.GetBytes(messageJson);

            lock (this._channelLock)
            {
                // Stays null when neither option is given, so the message is published with
                // default properties.
                IBasicProperties messageProperties = null;
                if (timeToLive != null || scheduledEnqueueTimeUtc != null)
                {
                    messageProperties = this.Channel.CreateBasicProperties();

                    // When both are given, the expiration and the x-delay header are both set.
                    if (timeToLive != null)
                    {
                        // Per-message TTL in milliseconds as a string; 90 seconds gives "90000",
                        // and fractional milliseconds are rounded by Convert.ToInt64.
                        messageProperties.Expiration = Convert.ToInt64(timeToLive.Value.TotalMilliseconds).ToString();
                    }
                    if (scheduledEnqueueTimeUtc != null)
                    {
                        messageProperties.Persistent = true;
                        // x-delay is the milliseconds from now until the scheduled time; a time 30
                        // seconds ahead gives about 30000.
                        messageProperties.Headers = new Dictionary<string, object>() { { "x-delay", Convert.ToInt64(scheduledEnqueueTimeUtc.Value.Subtract(DateTime.UtcNow).TotalMilliseconds) } };
                    }
                }

                if (scheduledEnqueueTimeUtc != null)
                {
                    // The delayed exchange holds the message for x-delay, then routes it by this
                    // key to the queue bound in InitializeQueue.
                    this.Channel.BasicPublish(this.GetDelayedExchangeName(queueOrTopicName), this.GetDelayedRoutingKey(queueOrTopicName), messageProperties, bytes);
                }
                else
                {
                    // The empty exchange name is the default exchange, which routes by queue name.
                    this.Channel.BasicPublish("", queueOrTopicName, messageProperties, bytes);
                }
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Any exception while closing the channel or connection is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (this.Channel != null)
                {
                    this.Channel.Dispose();
                }
                if (this._connection != null)
                {
                    this._connection.Dispose();
                }
            }
            catch { }
        }

        private void InitializeQueue(string queueName)
        {
            // Locks are taken in the order _initQueueLock then _channelLock, because declaration
            // both updates the dictionary and uses the shared channel.
            lock (this._initQueueLock)
            lock (this._channelLock)
            {
                if (this._initializedQueues.ContainsKey(queueName))
                {
                    return;
                }

                var queue = this.Channel.QueueDeclare(queueName, durable: true, exclusive: false, autoDelete: false, arguments: null);

                // Prefetch of one: each consumer on this channel holds at most one unacknowledged
                // delivery at a time.
                this.Channel.BasicQos(0, 1, false);

                // The delayed-message exchange type comes from the RabbitMQ delayed message
                // plugin; "direct" makes delayed messages route by exact routing key once
                // released.
                var delayedMessageArgs = new Dictionary<string, object>() { { "x-delayed-type", "direct" } };
                this.Channel.ExchangeDeclare(this.GetDelayedExchangeName(queueName), "x-delayed-message", true, false, delayedMessageArgs);
                this.Channel.QueueBind(queue, this.GetDelayedExchangeName(queueName), this.GetDelayedRoutingKey(queueName));

                this._initializedQueues[queueName] = true;
            }
        }

        /// <summary>
        /// For "orders" this gives "orders-DelayedExchange"; SendMessageAsync and InitializeQueue
        /// must derive the same name for scheduled messages to arrive.
        /// </summary>
        private string GetDelayedExchangeName(string queueName)
        {
            return queueName + "-DelayedExchange";
        }

        private string GetDelayedRoutingKey(string queueName)
        {
            return queueName + "-DelayedRoutingKey";
        }

        public class QueuePump : IQueuePump
        {
            private IModel _channel;
            private string _queueName;
            private object _channelLock;
            private Action<Exception> onException;

            public QueuePump(IModel channel, string queueName, object channelLock)
            {
                this._channel = channel;
                this._queueName = queueName;
                this._channelLock = channelLock;
            }

            /// <summary>
            /// maxConcurrentCalls is not read. autoComplete is passed as RabbitMQ's autoAck, so
            /// when false each delivery stays unacknowledged until CompleteAsync or AbandonAsync is
            /// called.
            /// </summary>
            public void OnMessageAsync(Func<IQueueMessage, Task> callback, Action<Exception> onException = null, bool autoComplete = true, int maxConcurrentCalls = 1)
            {
                this.onException = onException;

                lock (this._channelLock)
                {
                    var consumer = new EventingBasicConsumer(this._channel);
                    consumer.Received += (model, ea) =>
                    {
                        // Building the message deserializes the envelope here, inside the Received
                        // handler, before the callback runs.
                        var message = new QueueMessage(this._channel, ea, this._channelLock);

                        // The returned task is not awaited; a faulted task is reported to
                        // onException.
                        callback(message).ContinueWith(t =>
                        {
                            if (this.onException != null)
                            {
                                // GetBaseException unwraps the AggregateException to the innermost
                                // exception the callback threw.
                                this.onException(t.Exception.GetBaseException());
                            }
                        }, TaskContinuationOptions.OnlyOnFaulted);
                    };

                    // Done under the lock because BasicConsume uses the channel shared with the
                    // service.
                    this._channel.BasicConsume(this._queueName, autoComplete, consumer);
                }
            }
        }

        /// <summary>
        /// Wraps one delivery: the raw event keeps the delivery tag for ack or nack, and the parsed
        /// envelope supplies id, properties and body.
        /// </summary>
        public class QueueMessage : IQueueMessage, IDisposable
        {
            private IModel _channel;
            private BasicDeliverEventArgs _rabbitMessage;
            private RabbitMessage _message;
            private object _channelLock;

            public string MessageId { get { return this._message.MessageId; } }
            public IDictionary<string, object> Properties { get { return this._message.Headers; } }

            /// <summary>
            /// Fixed at 0.
            /// </summary>
            public long SequenceNumber { get { return 0; } }

            public QueueMessage(IModel channel, BasicDeliverEventArgs rabbitMessage, object channelLock)
            {
                this._channel = channel;
                this._rabbitMessage = rabbitMessage;
                this._channelLock = channelLock;

                this.DeserializeMessage();
            }

            private void DeserializeMessage()
            {
                // Reverses SendMessageAsync: UTF-8 bytes to JSON to a RabbitMessage.
                string json = Encoding.UTF8.GetString(this._rabbitMessage.Body);

                this._message = Newtonsoft.Json.JsonConvert.DeserializeObject<RabbitMessage>(json);

                // Convert from Int64 to Int32
                if (this._message.Headers != null)
                {
                    foreach (var key in this._message.Headers.Keys.ToList())
                    {
                        // Json.NET reads JSON integers as Int64; narrowing to Int32 restores the
                        // type callers sent; values outside the Int32 range stay Int64.
                        if (this._message.Headers[key] is Int64 value && value >= Int32.MinValue && value <= Int32.MaxValue)
                        {
                            this._message.Headers[key] = Convert.ToInt32(this._message.Headers[key]);
                        }
                    }
                }
            }

            public T GetBody<T>()
            {
                // Body was deserialized as an untyped value (a JSON token, a string or null), so it
                // is written back to JSON and parsed again into T.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Newtonsoft.Json.JsonConvert.SerializeObject(this._message.Body));
            }

            /// <summary>
            /// Holds nothing of its own to release.
            /// </summary>
            public void Dispose() { }

            public Task AbandonAsync(IDictionary<string, object> propertiesToModify = null)
            {
                lock (this._channelLock)
                {
                    // Rejects only this delivery and requeues it for redelivery;
                    // propertiesToModify is not applied.
                    this._channel.BasicNack(this._rabbitMessage.DeliveryTag, false, true);
                }

                return Task.FromResult(true); ;
            }

            public Task CompleteAsync()
            {
                lock (this._channelLock)
                {
                    // Acknowledges only this delivery tag, not earlier unacknowledged ones.
                    this._channel.BasicAck(this._rabbitMessage.DeliveryTag, false);
                }

                return Task.FromResult(true);
            }
        }
    }
}
