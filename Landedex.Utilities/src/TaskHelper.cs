using System;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Utilities
{
    /// <summary>
    /// Contains helper methods for working with tasks (async http requests, operations, et al).
    /// </summary>
    public static class TaskHelper
    {
        /// <summary>
        /// Starts the task from the provider and retries it a few times upon failure.
        /// </summary>
        /// <param name="taskProvider"></param>
        /// <param name="maxAttemps"></param>
        /// <param name="shouldRetry"></param>
        /// <param name="delayMilliseconds"></param>
        /// <returns></returns>
        public static Task Retry(
            Func<Task> taskProvider,
            int maxAttemps,
            Func<Exception, bool> shouldRetry = null,
            int delayMilliseconds = 0
        )
        {
            // A null predicate means every failure is retried.
            if (shouldRetry == null)
            {
                shouldRetry = ex => true;
            }

            // The returned task completes once the continuation of the first attempt has run; any
            // later attempts are chained from inside that continuation, which waits for them.
            return taskProvider()
                .ContinueWith(task => TaskHelper.RetryContinuation(task, taskProvider, maxAttemps, shouldRetry, delayMilliseconds));
        }

        public static Task Retry<T1>(
            Func<T1, Task> taskProvider,
            T1 arg1,
            int maxAttemps,
            Func<Exception, bool> shouldRetry = null,
            int delayMilliseconds = 0
        )
        {
            if (shouldRetry == null)
            {
                shouldRetry = ex => true;
            }

            return taskProvider(arg1)
                .ContinueWith(task => TaskHelper.RetryContinuation(task, taskProvider, arg1, maxAttemps, shouldRetry, delayMilliseconds));
        }

        public static Task Retry<T1, T2>(
            Func<T1, T2, Task> taskProvider,
            T1 arg1,
            T2 arg2,
            int maxAttemps,
            Func<Exception, bool> shouldRetry = null,
            int delayMilliseconds = 0
        )
        {
            if (shouldRetry == null)
            {
                shouldRetry = ex => true;
            }

            return taskProvider(arg1, arg2)
                .ContinueWith(task => TaskHelper.RetryContinuation(task, taskProvider, arg1, arg2, maxAttemps, shouldRetry, delayMilliseconds));
        }

        /// <summary>
        /// Performs a retry on the taskProvider.  Will block.
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="taskProvider"></param>
        /// <param name="arg1"></param>
        /// <param name="arg2"></param>
        /// <param name="maxAttemps"></param>
        /// <param name="shouldRetry"></param>
        /// <param name="delayMilliseconds"></param>
        /// <returns></returns>
        public static Task<TResult> Retry<T1, T2, TResult>(
            Func<T1, T2, Task<TResult>> taskProvider,
            T1 arg1,
            T2 arg2,
            int maxAttemps,
            Func<Exception, bool> shouldRetry = null,
            int delayMilliseconds = 0
        )
        {
            if (shouldRetry == null)
            {
                shouldRetry = ex => true;
            }

            return taskProvider(arg1, arg2)
                .ContinueWith(task => TaskHelper.RetryContinuation(task, taskProvider, arg1, arg2, maxAttemps, shouldRetry, delayMilliseconds));
        }

        /// <summary>
        /// Waits about delay milliseconds, randomly moved by up to a third either way. For example,
        /// delay 900 gives a variance in [-300, 300), so the timer fires after 600 to 1199 ms.
        /// Delay 0 gives variance 0 and fires at once.
        /// </summary>
        public static Task StartDelayTask(int delay)
        {
            int variance = (new Random()).Next(-delay / 3, delay / 3);
            var tcs = new TaskCompletionSource<object>();
            // Declared before assignment so the callback can capture the timer and dispose of it
            // after it fires once.
            Timer timer = null;
            // Timeout.Infinite as the period makes this a one-shot timer.
            timer = new Timer(
                (_) => { tcs.TrySetResult(null); timer?.Dispose(); }
                , null
                , delay + variance
                , Timeout.Infinite
            );

            return tcs.Task;
        }

        /// <summary>
        /// The recursive function that handles the task after it has been created.
        /// </summary>
        /// <param name="task"></param>
        /// <param name="taskProvider"></param>
        /// <param name="attemptsRemaining"></param>
        /// <param name="shouldRetry"></param>
        /// <param name="delayMilliseconds"></param>
        private static void RetryContinuation(
            Task task,
            Func<Task> taskProvider,
            int attemptsRemaining,
            Func<Exception, bool> shouldRetry,
            int delayMilliseconds
        )
        {
            // Successful or cancelled tasks end the chain here without another attempt.
            if (task.IsFaulted)
            {
                // The first inner exception of the task's AggregateException decides the retry.
                // With maxAttemps 3, the counter goes 3, 2, 1, so the provider is called at most
                // four times in all.
                if (attemptsRemaining > 0 && shouldRetry(task.Exception.InnerException))
                {
                    // Blocks the continuation's thread for the randomized delay before starting
                    // the next attempt.
                    TaskHelper.StartDelayTask(delayMilliseconds).Wait();

                    // Each new attempt chains its own continuation with one fewer attempt
                    // remaining.
                    taskProvider()
                            .ContinueWith(retryTask => TaskHelper
                                .RetryContinuation(
                                    retryTask,
                                    taskProvider,
                                    --attemptsRemaining,
                                    shouldRetry,
                                    delayMilliseconds
                                )
                            ).Wait();
                }
                else
                {
                    task.Wait();
                }
            }
        }

        /// <summary>
        /// The recursive function that handles the task after it has been created.
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <param name="task"></param>
        /// <param name="taskProvider"></param>
        /// <param name="arg1"></param>
        /// <param name="attemptsRemaining"></param>
        /// <param name="shouldRetry"></param>
        /// <param name="delayMilliseconds"></param>
        private static void RetryContinuation<T1>(
            Task task,
            Func<T1, Task> taskProvider,
            T1 arg1,
            int attemptsRemaining,
            Func<Exception, bool> shouldRetry,
            int delayMilliseconds
        )
        {
            if (task.IsFaulted)
            {
                // Same rule as the overload without arguments: retries while the counter is
                // positive and the predicate accepts the inner exception.
                if (attemptsRemaining > 0 && shouldRetry(task.Exception.InnerException))
                {
                    TaskHelper.StartDelayTask(delayMilliseconds).Wait();

                    // The same arg1 value is passed to every attempt.
                    taskProvider(arg1)
                            .ContinueWith(retryTask => TaskHelper
                                .RetryContinuation(
                                    retryTask,
                                    taskProvider,
                                    arg1,
                                    --attemptsRemaining,
                                    shouldRetry,
                                    delayMilliseconds
                                )
                            ).Wait();
                }
                else
                {
                    task.Wait();
                }
            }
        }

        /// <summary>
        /// The recursive function that handles the task after it has been created.
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="task"></param>
        /// <param name="taskProvider"></param>
        /// <param name="arg1"></param>
        /// <param name="arg2"></param>
        /// <param name="attemptsRemaining"></param>
        /// <param name="shouldRetry"></param>
        /// <param name="delayMilliseconds"></param>
        private static void RetryContinuation<T1, T2>(
            Task task,
            Func<T1, T2, Task> taskProvider,
            T1 arg1,
            T2 arg2,
            int attemptsRemaining,
            Func<Exception, bool> shouldRetry,
            int delayMilliseconds
        )
        {
            if (task.IsFaulted)
            {
                // Same retry rule, but the pause here is a fixed Thread.Sleep with no random
                // variance.
                if (attemptsRemaining > 0 && shouldRetry(task.Exception.InnerException))
                {
                    Thread.Sleep(delayMilliseconds);

                    // The same arg1 and arg2 values are passed to every attempt.
                    taskProvider(arg1, arg2)
                            .ContinueWith(retryTask => TaskHelper
                                .RetryContinuation(
                                    retryTask,
                                    taskProvider,
                                    arg1,
                                    arg2,
                                    --attemptsRemaining,
                                    shouldRetry,
                                    delayMilliseconds
                                )
                            ).Wait();
                }
                else
                {
                    task.Wait();
                }
            }
        }

        /// <summary>
        /// The recursive function that handles the task after it has been created.
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="task"></param>
        /// <param name="taskProvider"></param>
        /// <param name="arg1"></param>
        /// <param name="arg2"></param>
        /// <param name="attemptsRemaining"></param>
        /// <param name="shouldRetry"></param>
        /// <param name="delayMilliseconds"></param>
        private static TResult RetryContinuation<T1, T2, TResult>(
            Task<TResult> task,
            Func<T1, T2, Task<TResult>> taskProvider,
            T1 arg1,
            T2 arg2,
            int attemptsRemaining,
            Func<Exception, bool> shouldRetry,
            int delayMilliseconds
        )
        {
            if (task.IsFaulted)
            {
                // This overload waits on each retry and hands back its result, so the outer task
                // carries the value of the last attempt made.
                if (attemptsRemaining > 0 && shouldRetry(task.Exception.InnerException))
                {
                    TaskHelper.StartDelayTask(delayMilliseconds).Wait();

                    // .Result blocks until the whole chain of later attempts has finished.
                    return taskProvider(arg1, arg2)
                            .ContinueWith(retryTask => TaskHelper
                                .RetryContinuation(
                                    retryTask,
                                    taskProvider,
                                    arg1,
                                    arg2,
                                    --attemptsRemaining,
                                    shouldRetry,
                                    delayMilliseconds
                                )
                            )
                            .Result;
                }
            }

            // Reached on success or when no retry is allowed. On a fault this rethrows as an
            // AggregateException, which faults the returned task.
            return task.Result;
        }
    }
}
