/*
 * Registers the resilience settings, a string cache provider for Polly and the policy registry
 * with the service collection, choosing each registration from the settings present when the
 * method runs. A cache provider is built only when some entry is a Cache policy: it uses the
 * distributed cache if one is registered, and otherwise the memory cache.
 */
using Microsoft.Extensions.Configuration;
using Polly.Caching;
using Polly.Caching.Distributed;
using Polly.Caching.Memory;
using Polly.Registry;
using Serilog;
using syntax.Cache.Distributed;
using syntax.Net.Resilience;
using System.Linq;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// Extension method class for AddResilience
    /// </summary>
    public static class AddResilienceExtension
    {
        /// <summary>
        /// Adds resilience service
        /// </summary>
        /// <param name="services">Service collection</param>
        /// <param name="configuration">Configuration</param>
        /// <returns>Service collection</returns>
        public static IServiceCollection AddResilience(this IServiceCollection services, IConfiguration configuration)
        {
            //Resilience settings
            services.Configure<ResiliencePolicySettings>(configuration.GetSection(ResiliencePolicySettings.Resilience));

            // A throwaway provider, disposed on return, reads the bound settings during
            // registration, so later changes to the configuration do not alter which services are
            // registered here.
            using var sp = services.BuildServiceProvider();
            var settings = sp.GetService<IOptionsMonitor<ResiliencePolicySettings>>();
            var hasSettings =
                settings!.CurrentValue.Policies != null &&
                settings.CurrentValue.Policies.Any();
            var hasSettingsAndCachePolicy = 
                hasSettings && 
                settings.CurrentValue.Policies.Exists(x => x.Type == PolicyType.Cache);
            // Without a Cache entry a null provider is registered, so the registry constructor
            // still gets its dependency.
            if (!hasSettingsAndCachePolicy)
            {
                //Caching only active if enabled in Resilience settings
                services.AddSingleton<IAsyncCacheProvider<string>>(_ => null);
            }
            else
            {
                //Caching service (distributed provider by settings/options)
                services.AddDistributedCacheService(configuration);

                //Caching provider (probed on a throwaway provider, disposed with the cache it built)
                using var probe = services.BuildServiceProvider();
                var cacheService = probe.GetService<IDistributedCache>();
                // No distributed cache was registered, so the provider wraps IMemoryCache, which
                // must be registered for resolution to succeed.
                if (cacheService == null)
                {
                    services.AddSingleton<IAsyncCacheProvider<string>>(sp =>
                        new MemoryCacheProvider(sp.GetRequiredService<IMemoryCache>()).AsyncFor<string>());
                    Log.Information("Resilience: Caching provider: MemoryCache");
                }
                else
                {
                    services.AddSingleton<IAsyncCacheProvider<string>>(sp =>
                        sp.GetRequiredService<IDistributedCache>().AsAsyncCacheProvider<string>());
                    // The label only reflects the concrete type found; any IDistributedCache other
                    // than RedisCacheService is reported as a memory cache.
                    Log.Information("Resilience: Caching provider: {CachingProvider}",
                        cacheService is RedisCacheService ? "Redis" : "MemoryCacheAsIDistributed");
                }
            }

            // As a singleton, the registry is built on first resolution, and its constructor runs
            // Init and subscribes to settings changes.
            if (hasSettings)
            {
                //Policy registry with dependencies
                services.AddSingleton<IReadOnlyPolicyRegistry<string>, ResiliencePolicyRegistry>();
            }
            else
            {
                // Without policies, resolving the read-only registry yields null.
                services.AddSingleton<IReadOnlyPolicyRegistry<string>>(_ => null);
            }
            return services;
        }
    }
}
