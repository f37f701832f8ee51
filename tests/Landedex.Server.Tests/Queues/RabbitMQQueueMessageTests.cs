/*
 * Checks that QueueMessage.GetBody<T> turns the JSON of a RabbitMessage back into its body,
 * whether the body was an object, a plain string or null.
 */
using System.Text;
using Landedex.Models;
using Landedex.QueueingService.RabbitMQ;
using Newtonsoft.Json;
using RabbitMQQueueingService = Landedex.QueueingService.RabbitMQ.QueueingService;
using RabbitMQ.Client.Events;
using Xunit;

namespace Landedex.Server.Tests.Queues
{
    public class RabbitMQQueueMessageTests
    {
        /// <summary>
        /// A delivered message as SendMessageAsync publishes it: its RabbitMessage serialized to JSON.
        /// </summary>
        private static RabbitMQQueueingService.QueueMessage Delivered(object body)
        {
            var json = JsonConvert.SerializeObject(new RabbitMessage { MessageId = "m1", Body = body });
            // Only the delivery's Body bytes are filled in. The other constructor arguments are a
            // null and a bare object.
            return new RabbitMQQueueingService.QueueMessage(null, new BasicDeliverEventArgs { Body = Encoding.UTF8.GetBytes(json) }, new object());
        }

        [Fact]
        public void BodyIsReadBackWhetherObjectStringOrMissing()
        {
            Assert.Equal("abc123", Delivered(new VcsCommit { CommitId = "abc123" }).GetBody<VcsCommit>().CommitId);
            Assert.Equal("rebuild", Delivered("rebuild").GetBody<string>());
            Assert.Null(Delivered(null).GetBody<VcsCommit>());
        }
    }
}
