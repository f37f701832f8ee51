/*
 * Checks that JobRemoteConsole delivers writes to its client as batches of commands tagged with
 * the job id. It also checks that order and colours are kept and that long text is split.
 * RecordingClient queues every batch it receives. Each test waits on WaitSendComplete, capped at
 * ten seconds, before cancelling the console's token and reading the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landedex.RemoteConsole;
using Xunit;

namespace Landedex.Tests.RemoteConsole
{
    public class JobRemoteConsoleTests
    {
        private class RecordingClient : IRemoteConsoleClient
        {
            /// <summary>
            /// Concurrent, because batches are enqueued from wherever the console sends them and
            /// read by the test afterwards.
            /// </summary>
            public ConcurrentQueue<JobWriteConsoleEventArgs> Batches = new ConcurrentQueue<JobWriteConsoleEventArgs>();

            public Task ConsoleWrite(string jobId, JobWriteConsoleEventArgs args)
            {
                Batches.Enqueue(args);
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task WritesReachTheClientInOrderWithColours()
        {
            var client = new RecordingClient();
            using (var cts = new CancellationTokenSource())
            {
                var console = new JobRemoteConsole("job1", client, cts.Token);
                console.Write("Build ");
                console.WriteLine("started", ConsoleColor.Green);
                await console.WaitSendComplete().WaitAsync(TimeSpan.FromSeconds(10));
                cts.Cancel();
            }

            // Batches are flattened so the test does not depend on how writes were grouped; every
            // batch must carry job1.
            var commands = client.Batches.SelectMany(b => { Assert.Equal("job1", b.JobId); return b.Commands; }).ToList();
            // WriteLine puts Environment.NewLine into the text of its own command.
            Assert.Equal(new[] { "Build ", "started" + Environment.NewLine }, commands.Select(c => c.T));
            Assert.Null(commands[0].Fg);
            Assert.Equal((int)ConsoleColor.Green, commands[1].Fg);
        }

        [Fact]
        public async Task LongWriteIsCutIntoPiecesOfFiveThousand()
        {
            var client = new RecordingClient();
            using (var cts = new CancellationTokenSource())
            {
                var console = new JobRemoteConsole("job1", client, cts.Token);
                console.Write(new string('a', 10000) + "bc");
                await console.WaitSendComplete().WaitAsync(TimeSpan.FromSeconds(10));
                cts.Cancel();
            }

            var pieces = client.Batches.SelectMany(b => b.Commands).Select(c => c.T.Length);
            // 10002 characters arrive as pieces of 5000, 5000 and the remaining 2, in order.
            Assert.Equal(new[] { 5000, 5000, 2 }, pieces);
        }
    }
}
