/*
 * The project's IDistributedCache on Redis: the framework's RedisCache, configured from the
 * connection string and instance name of the distributed cache settings.
 */
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Options;

namespace syntax.Cache.Distributed
{
    /// <summary>
    /// Redis distributed cache service
    /// </summary>
    public class RedisCacheService : RedisCache
    {
        /// <summary>
        /// Service constructor [use only DI-injection]
        /// </summary>
        /// <param name="settings">Distributed cache settings</param>
        public RedisCacheService(IOptions<DistributedCacheSettings> settings)
            : base(Options.Create(new RedisCacheOptions
            {
                Configuration = settings.Value.RedisConnection,
                InstanceName = settings.Value.RedisInstanceName
            }))
        {
        }
    }
}
