using System;
using System.Threading.Tasks;

namespace Landedex.Utilities
{
    public static class ActionHelpers
    {
        /// <summary>
        /// Runs the action, and again after each failure up to <paramref name="retryAttempts"/> more times,
        /// waiting <paramref name="retryInterval"/> milliseconds in between; the last failure is thrown.
        /// </summary>
        public static async Task RetryActionAsync(Func<Task> action, int retryAttempts, int retryInterval)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    await action().ConfigureAwait(false);
                    return;
                }
                catch when (attempt < retryAttempts)
                {
                }
                await Task.Delay(retryInterval).ConfigureAwait(false);
            }
        }
    }
}
