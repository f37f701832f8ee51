/*
 * Buffers a job's console output and sends it to a remote client in batches. Writes become queued
 * commands of at most 5000 characters, and FlushBuffer groups all queued commands into one batch,
 * either every 500 ms or once about 5000 characters have built up. A second loop sends the batches
 * in order every second until the token is cancelled. WaitSendComplete flushes the rest and
 * returns a task that this sending loop completes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.RemoteConsole
{
    public class JobRemoteConsole : IRemoteConsole
    {
        private int THROTTLE_TIME_MS = 500;
        private int SENDING_INTERVAL_MS = 1000;
        private int THROTTLE_SIZE_BYTES = 5000;

        private ConcurrentQueue<JobWriteConsoleCommand> bufferedCommands = new ConcurrentQueue<JobWriteConsoleCommand>();
        private ConcurrentQueue<JobWriteConsoleEventArgs> bufferedBatches = new ConcurrentQueue<JobWriteConsoleEventArgs>(); 
        /// <summary>
        /// Characters queued since the last size-triggered flush; the timed flush in ThrottleBuffer
        /// does not reset it.
        /// </summary>
        private int bufferedSize = 0;
        private TaskCompletionSource<bool> sendComplete;
        private int recordIndex = 0;
        /// <summary>
        /// Set on the first non-empty write; each command's Dt is the time elapsed since then.
        /// </summary>
        private DateTime? timestamp = null;

        private string jobId;
        private IRemoteConsoleClient consoleClient;
        private CancellationToken cancellationToken;

        public JobRemoteConsole(string jobId, IRemoteConsoleClient consoleClient, CancellationToken cancellationToken)
        {
            this.jobId = jobId;
            this.consoleClient = consoleClient;
            this.cancellationToken = cancellationToken;

            Task.Run(() => ThrottleBuffer());
            Task.Run(() => SendBatch());
        }

        public void Write(string value)
        {
            Write(value, null);
        }

        public void WriteLine(string value)
        {
            Write(value + Environment.NewLine, null);
        }

        public void WriteLine(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
            Write(value + Environment.NewLine, foregroundColor, backgroundColor);
        }

        public void Write(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
            // Should be split very long lines to chunk to avoid one command overload.
            if (value.Length > THROTTLE_SIZE_BYTES)
            {
                // Worked case: 12000 characters give chunks of 5000, 5000 and 2000, and the loop
                // stops at the first chunk shorter than 5000. For exactly 10000 characters, a
                // third pass takes an empty substring, which WriteInternal ignores.
                int offset = 0;
                int size = 0;
                do
                {
                    size = value.Length - offset;
                    if (size > THROTTLE_SIZE_BYTES)
                    {
                        size = THROTTLE_SIZE_BYTES;
                    }

                    WriteInternal(value.Substring(offset, size), foregroundColor, backgroundColor);
                    offset += THROTTLE_SIZE_BYTES;
                }
                while (size == THROTTLE_SIZE_BYTES);
            }
            else
            {
                WriteInternal(value, foregroundColor, backgroundColor);
            }
        }

        private void WriteInternal(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null)
        {
            // Empty text produces no command, which also absorbs the empty tail chunk from Write.
            if (value == "")
                return;

            int? fgcolor = null;
            if (foregroundColor.HasValue)
                fgcolor = (int)foregroundColor.Value;

            int? bgcolor = null;
            if (backgroundColor.HasValue)
                bgcolor = (int)backgroundColor.Value;

            if (this.timestamp == null)
                this.timestamp = DateTime.UtcNow;

            this.bufferedCommands.Enqueue(new JobWriteConsoleCommand{ I = this.recordIndex, T = value, Fg = fgcolor, Bg = bgcolor, Dt = (DateTime.UtcNow - this.timestamp.Value).ToString("hh\\:mm\\:ss") });
            this.bufferedSize += value.Length;

            // Example: three writes of 2000 characters reach 6000, which triggers a flush and
            // resets the count to zero.
            if (this.bufferedSize >= THROTTLE_SIZE_BYTES)
            {
                this.bufferedSize = 0;
                FlushBuffer();
            }
        }

        /// <summary>
        /// Timed flush: every 500 ms it batches whatever is queued, so small outputs are sent
        /// without reaching the size limit.
        /// </summary>
        private async void ThrottleBuffer()
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                FlushBuffer();

                await Task.Delay(THROTTLE_TIME_MS);
            }
        }

        private void FlushBuffer()
        {
            var pendingCommandsBatch = new List<JobWriteConsoleCommand>();
            JobWriteConsoleCommand nextCommand = null;

            // The loop is bounded by the count taken at entry, so writes that arrive during the
            // flush wait for the next flush instead of extending this batch.
            for (int i = bufferedCommands.Count; i > 0 && bufferedCommands.TryDequeue(out nextCommand); i--)
                pendingCommandsBatch.Add(nextCommand);

            if (pendingCommandsBatch.Count > 0)
            {
                JobWriteConsoleEventArgs commandArgs = new JobWriteConsoleEventArgs{ JobId = jobId, Commands = pendingCommandsBatch };
                this.bufferedBatches.Enqueue(commandArgs);
            }
        }

        /// <summary>
        /// Awaits each ConsoleWrite before taking the next batch, so the client receives batches in
        /// the order they were flushed.
        /// </summary>
        private async void SendBatch()
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                JobWriteConsoleEventArgs data = null;

                while (this.bufferedBatches.TryDequeue(out data))
                {
                    try
                    {
                        await consoleClient.ConsoleWrite(jobId, data).ConfigureAwait(false);
                    }
                    catch(Exception e)
                    {
                        // A failed batch is logged and not retried; the loop moves on to the next
                        // one.
                        Trace.TraceError("Error calling ConsoleWrite hub method: {0}", e);
                    }
                }

                // This runs only after the queue has been drained, so the batch flushed by
                // WaitSendComplete has been attempted before its task completes.
                if (this.sendComplete != null)
                {
                    this.sendComplete.SetResult(true);
                    this.sendComplete = null;
                }

                await Task.Delay(SENDING_INTERVAL_MS);
            }
        }

        /// <summary>
        /// Pending commands are flushed into a batch first, then the returned task completes after
        /// the sending loop next empties the queue, which takes up to about a second. The task
        /// completes only while that loop is still running, that is, before the token is cancelled.
        /// </summary>
        public Task WaitSendComplete()
        {
            // Exceptional case on finish job.
            this.FlushBuffer();

            this.sendComplete = new TaskCompletionSource<bool>();
            return this.sendComplete.Task;
        }
    }
}
