/*
 * Registers the distributed cache settings and, by their provider, an IDistributedCache: nothing
 * for None, the framework's memory cache for Memory, and RedisCacheService for Redis. The provider
 * is read from the configuration when the method runs.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using syntax.Cache.Distributed;

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// Extension method class for AddDistributedCacheService
    /// </summary>
    public static class AddDistributedCacheServiceExtension
    {
        /// <summary>
        /// Adds distributed cache service
        /// </summary>
        /// <param name="services">Service collection</param>
        /// <param name="configuration">Configuration</param>
        /// <returns>Service collection</returns>
        public static IServiceCollection AddDistributedCacheService(this IServiceCollection services, IConfiguration configuration)
        {
            var section = configuration.GetSection(DistributedCacheSettings.DistributedCache);
            services.Configure<DistributedCacheSettings>(section);

            var settings = section.Get<DistributedCacheSettings>() ?? new DistributedCacheSettings();
            switch (settings.Provider)
            {
                case DistributedCacheProvider.Memory:
                    services.AddDistributedMemoryCache();
                    break;
                case DistributedCacheProvider.Redis:
                    services.AddSingleton<IDistributedCache, RedisCacheService>();
                    break;
            }
            return services;
        }
    }
}
