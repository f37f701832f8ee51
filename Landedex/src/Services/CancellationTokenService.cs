/*
 * Keeps one CancellationTokenSource per token id in memory and cancels it when that id arrives as
 * a message on the cache's "CancellationTokenCancelled" channel. GetToken creates sources on
 * demand. CancelToken only publishes the id to the channel. TokenCancelled, the channel handler,
 * removes the source and cancels it, so cancelling goes through the cache channel rather than
 * straight to the dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public class CancellationTokenService : ICancellationTokenService
    {
        private ICacheService cache;
        /// <summary>
        /// Maps token id to its source; entries are added by GetToken and removed only when a
        /// cancellation message for that id is handled.
        /// </summary>
        private ConcurrentDictionary<string, CancellationTokenSource> cancellationTokenSources = new ConcurrentDictionary<string, CancellationTokenSource>();

        public CancellationTokenService(ICacheService cache)
        {
            this.cache = cache;

            // The channel subscription is started on a thread-pool task, so the constructor
            // returns without waiting for it.
            Task.Run(() => SubscribeTokenCancellations());
        }

        public void CancelToken(string tokenId)
        {
            // Nothing is cancelled here; the local source is cancelled only when TokenCancelled
            // receives this id from the channel.
            cache.PublishChannel("CancellationTokenCancelled", tokenId);
        }

        public CancellationToken GetToken(string tokenId)
        {
            CancellationTokenSource cancellationTokenSource = null;
            // Repeated calls with the same id return tokens from the same stored source until that
            // id is cancelled.
            if (!cancellationTokenSources.TryGetValue(tokenId, out cancellationTokenSource))
            {
                cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSources.TryAdd(tokenId, cancellationTokenSource);
            }

            return cancellationTokenSource.Token;
        }

        private void SubscribeTokenCancellations()
        {
            cache.SubscribeChannel("CancellationTokenCancelled", TokenCancelled);
        }

        private void TokenCancelled(string tokenId)
        {
            Trace.TraceInformation("Token '{0}' cancelled on {1}", tokenId, Environment.MachineName);
            CancellationTokenSource cancellationTokenSource;
            // Removing before cancelling means a repeated message for the same id finds nothing
            // and does nothing, and a later GetToken with that id gets a fresh, uncancelled
            // source.
            if (cancellationTokenSources.TryRemove(tokenId, out cancellationTokenSource))
            {
                cancellationTokenSource.Cancel();
                Trace.TraceInformation("Token '{0}' successfully cancelled on {1}", tokenId, Environment.MachineName);
            }
        }
    }
}
