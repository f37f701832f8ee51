using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Landedex.Services;
using Xunit;

namespace Landedex.Server.Tests.Queues
{
    public class MemoryQueueingServiceTests
    {
        private static IContainer Container()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<MemoryQueueModule>();
            return builder.Build();
        }

        [Fact]
        public async Task ScheduledMessageIsHeldUntilItsTime()
        {
            using var container = Container();
            var queues = container.Resolve<IQueueingService>();
            await queues.CreateQueueAsync("schedule-jobs", null, null, true);

            var scheduledFor = DateTime.UtcNow.AddSeconds(1);
            await queues.SendMessageAsync("schedule-jobs", false, null, new Dictionary<string, object> { { "ScheduleId", 7 } }, null, scheduledFor);
            await queues.SendMessageAsync("schedule-jobs", false, new[] { "a", "b" }, new Dictionary<string, object> { { "ScheduleId", 8 } });

            var received = new BlockingCollection<(int ScheduleId, string[] Body, DateTime At)>();
            queues.GetQueuePump("schedule-jobs").OnMessageAsync(msg =>
            {
                received.Add(((int)msg.Properties["ScheduleId"], msg.GetBody<string[]>(), DateTime.UtcNow));
                return Task.CompletedTask;
            });

            Assert.True(received.TryTake(out var first, 5000));
            Assert.True(received.TryTake(out var second, 5000));
            Assert.Equal(8, first.ScheduleId);
            Assert.Equal(new[] { "a", "b" }, first.Body);
            Assert.True(first.At < scheduledFor);
            Assert.Equal(7, second.ScheduleId);
            Assert.Null(second.Body);
            Assert.True(second.At >= scheduledFor);
        }

        [Fact]
        public async Task PumpRunsAtMostConcurrentCallsAndHandlersCompleteTheirOwnMessages()
        {
            using var container = Container();
            var queues = container.Resolve<IQueueingService>();
            await queues.CreateQueueAsync("build-manager");
            for (int i = 0; i < 5; i++)
            {
                await queues.SendMessageAsync("build-manager", false, null, new Dictionary<string, object> { { "Operation", "DeleteProject" }, { "ProjectId", i } });
            }

            int running = 0, maxRunning = 0, calls = 0;
            var errors = new ConcurrentQueue<Exception>();
            // As the build manager does: each handler completes its own message, with autoComplete on.
            queues.GetQueuePump("build-manager").OnMessageAsync(async msg =>
            {
                var now = Interlocked.Increment(ref running);
                InterlockedMax(ref maxRunning, now);
                await Task.Delay(200);
                Interlocked.Decrement(ref running);
                await msg.CompleteAsync();
                Interlocked.Increment(ref calls);
            }, errors.Enqueue, maxConcurrentCalls: 2);

            var sw = Stopwatch.StartNew();
            while (Volatile.Read(ref calls) < 5 && sw.ElapsedMilliseconds < 5000)
            {
                await Task.Delay(50);
            }
            await Task.Delay(300);

            Assert.Equal(5, calls);
            Assert.Equal(2, maxRunning);
            Assert.Empty(errors);
        }

        [Fact]
        public async Task MessageWhoseCallbackThrowsIsDeliveredAgain()
        {
            using var container = Container();
            var queues = container.Resolve<IQueueingService>();
            await queues.CreateQueueAsync("build-manager");
            await queues.SendMessageAsync("build-manager", false, null, new Dictionary<string, object> { { "Operation", "DeleteProject" } });

            var deliveries = new BlockingCollection<string>();
            var errors = new BlockingCollection<Exception>();
            int attempts = 0;
            queues.GetQueuePump("build-manager").OnMessageAsync(msg =>
            {
                deliveries.Add(msg.MessageId);
                if (Interlocked.Increment(ref attempts) == 1)
                    throw new InvalidOperationException("first try fails");
                return Task.CompletedTask;
            }, errors.Add);

            Assert.True(deliveries.TryTake(out var first, 5000));
            Assert.True(deliveries.TryTake(out var second, 5000));
            Assert.Equal(first, second);
            Assert.True(errors.TryTake(out var error, 5000));
            Assert.Equal("first try fails", error.Message);
        }

        private static void InterlockedMax(ref int target, int value)
        {
            int current;
            while ((current = Volatile.Read(ref target)) < value && Interlocked.CompareExchange(ref target, value, current) != current)
            {
            }
        }
    }
}
