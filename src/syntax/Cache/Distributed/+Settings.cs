/*
 * Plain settings type bound from the DistributedCache configuration section: which provider stands
 * behind IDistributedCache, and the Redis connection the Redis provider uses. Without the section
 * the provider is None and no distributed cache is registered.
 */

namespace syntax.Cache.Distributed
{
    /// <summary>
    /// Provider behind IDistributedCache
    /// </summary>
    public enum DistributedCacheProvider
    {
        /// <summary>
        /// Default value: no distributed cache is registered.
        /// </summary>
        None,
        /// <summary>
        /// The framework's memory cache behind IDistributedCache.
        /// </summary>
        Memory,
        /// <summary>
        /// RedisCacheService on a Redis server.
        /// </summary>
        Redis
    }
    /// <summary>
    /// Distributed cache settings
    /// </summary>
    public class DistributedCacheSettings
    {
        /// <summary>
        /// Name of the configuration section the settings are bound from.
        /// </summary>
        public const string DistributedCache = "DistributedCache";

        /// <summary>
        /// Provider
        /// </summary>
        public DistributedCacheProvider Provider { get; set; }
        /// <summary>
        /// Redis connection string
        /// </summary>
        public string RedisConnection { get; set; } = "localhost";
        /// <summary>
        /// Redis key prefix of this instance
        /// </summary>
        public string RedisInstanceName { get; set; }
    }
}
