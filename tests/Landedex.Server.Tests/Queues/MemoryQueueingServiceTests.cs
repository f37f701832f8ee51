/*
 * Tests the in-memory queueing service resolved from a fresh ServerContainer that each test builds
 * and disposes. One test sends five messages to the build-manager queue and checks that the pump
 * runs at most two handlers at once, finishes all five and reports no errors. The other test makes
 * the first delivery throw, then checks that the same message is delivered again and that the
 * exception reaches the error callback.
 */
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
        [Fact]
        public async Task PumpRunsAtMostConcurrentCallsAndHandlersCompleteTheirOwnMessages()
        {
            using var server = new ServerContainer();
            var queues = server.Container.Resolve<IQueueingService>();
            for (int i = 0; i < 5; i++)
            {
                await queues.SendMessageAsync("build-manager", false, null, new Dictionary<string, object> { { "Operation", "DeleteProject" }, { "ProjectId", i } });
            }

            int running = 0, maxRunning = 0, calls = 0;
            var errors = new ConcurrentQueue<Exception>();
            // As the build manager does: each handler completes its own message, with autoComplete on.
            queues.GetQueuePump("build-manager").OnMessageAsync(async msg =>
            {
                // running counts the handlers in flight. The 200 ms delay keeps two of them
                // overlapping, so maxRunning ending at exactly 2 shows both that the limit holds
                // and that it is reached.
                var now = Interlocked.Increment(ref running);
                InterlockedMax(ref maxRunning, now);
                await Task.Delay(200);
                Interlocked.Decrement(ref running);
                await msg.CompleteAsync();
                Interlocked.Increment(ref calls);
            }, errors.Enqueue, maxConcurrentCalls: 2);

            var sw = Stopwatch.StartNew();
            // Polls until all five calls are counted or five seconds pass. Five messages run two
            // at a time take about 600 ms.
            while (Volatile.Read(ref calls) < 5 && sw.ElapsedMilliseconds < 5000)
            {
                await Task.Delay(50);
            }
            // The extra wait lets any unwanted further deliveries raise calls before it is
            // checked.
            await Task.Delay(300);

            Assert.Equal(5, calls);
            Assert.Equal(2, maxRunning);
            Assert.Empty(errors);
        }

        [Fact]
        public async Task MessageWhoseCallbackThrowsIsDeliveredAgain()
        {
            using var server = new ServerContainer();
            var queues = server.Container.Resolve<IQueueingService>();
            await queues.SendMessageAsync("build-manager", false, null, new Dictionary<string, object> { { "Operation", "DeleteProject" } });

            var deliveries = new BlockingCollection<string>();
            var errors = new BlockingCollection<Exception>();
            int attempts = 0;
            queues.GetQueuePump("build-manager").OnMessageAsync(msg =>
            {
                deliveries.Add(msg.MessageId);
                // Only the first attempt throws. The second returns normally.
                if (Interlocked.Increment(ref attempts) == 1)
                    throw new InvalidOperationException("first try fails");
                return Task.CompletedTask;
            }, errors.Add);

            Assert.True(deliveries.TryTake(out var first, 5000));
            Assert.True(deliveries.TryTake(out var second, 5000));
            // Both deliveries carry the same MessageId, so the second one is a redelivery and not
            // a new message.
            Assert.Equal(first, second);
            Assert.True(errors.TryTake(out var error, 5000));
            Assert.Equal("first try fails", error.Message);
        }

        /// <summary>
        /// Raises target to value unless target is already at least as high. CompareExchange fails
        /// and the loop rereads when another thread changed target between the read and the swap.
        /// </summary>
        private static void InterlockedMax(ref int target, int value)
        {
            int current;
            while ((current = Volatile.Read(ref target)) < value && Interlocked.CompareExchange(ref target, value, current) != current)
            {
            }
        }
    }
}
