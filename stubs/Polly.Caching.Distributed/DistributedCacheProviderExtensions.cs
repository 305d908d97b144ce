/*
 * Stand-in for the Polly.Caching.Distributed package, which the NuGet registry here does not
 * serve. It holds only the member the library calls, AsAsyncCacheProvider<string>(), and reads and
 * writes the strings through the given IDistributedCache.
 */
using Microsoft.Extensions.Caching.Distributed;
using System.Threading;
using System.Threading.Tasks;

namespace Polly.Caching.Distributed
{
    /// <summary>
    /// Extension method class for AsAsyncCacheProvider
    /// </summary>
    public static class DistributedCacheProviderExtensions
    {
        /// <summary>
        /// Wraps the distributed cache as a Polly async cache provider of strings
        /// </summary>
        /// <typeparam name="TCache">Cached type; only string is supported</typeparam>
        /// <param name="distributedCache">Distributed cache</param>
        /// <returns>Cache provider</returns>
        public static IAsyncCacheProvider<TCache> AsAsyncCacheProvider<TCache>(this IDistributedCache distributedCache)
        {
            return (IAsyncCacheProvider<TCache>)(object)new DistributedCacheStringProvider(distributedCache);
        }
    }

    /// <summary>
    /// Polly async cache provider storing strings in an IDistributedCache
    /// </summary>
    public class DistributedCacheStringProvider : IAsyncCacheProvider<string>
    {
        /// <summary>
        /// Distributed cache the strings are kept in
        /// </summary>
        private readonly IDistributedCache DistributedCache;

        /// <summary>
        /// Provider constructor
        /// </summary>
        /// <param name="distributedCache">Distributed cache</param>
        public DistributedCacheStringProvider(IDistributedCache distributedCache)
        {
            DistributedCache = distributedCache;
        }

        /// <summary>
        /// Reads the string stored under the key
        /// </summary>
        /// <param name="key">Cache key</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="continueOnCapturedContext">Continue on captured context</param>
        /// <returns>Whether the key was found, and its value</returns>
        public async Task<(bool, string)> TryGetAsync(string key, CancellationToken cancellationToken, bool continueOnCapturedContext)
        {
            var value = await DistributedCache.GetStringAsync(key, cancellationToken).ConfigureAwait(continueOnCapturedContext);
            return (value != null, value);
        }

        /// <summary>
        /// Stores the string under the key for the time to live, sliding or absolute
        /// </summary>
        /// <param name="key">Cache key</param>
        /// <param name="value">Value</param>
        /// <param name="ttl">Time to live</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="continueOnCapturedContext">Continue on captured context</param>
        /// <returns>Task</returns>
        public Task PutAsync(string key, string value, Ttl ttl, CancellationToken cancellationToken, bool continueOnCapturedContext)
        {
            var options = ttl.SlidingExpiration
                ? new DistributedCacheEntryOptions { SlidingExpiration = ttl.Timespan }
                : new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = ttl.Timespan };
            return DistributedCache.SetStringAsync(key, value, options, cancellationToken);
        }
    }
}
