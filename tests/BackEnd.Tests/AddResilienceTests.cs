/*
 * Tests of AddResilience as a host calls it: settings from in-memory configuration, the registry
 * resolved from the service provider, and each named policy run on a delegate of the test's own.
 * The Redis test needs a Redis server at REDIS_CONNECTION (default localhost), as .ci/run starts.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Bulkhead;
using Polly.Caching;
using Polly.Registry;
using Polly.Timeout;
using syntax.Cache.Distributed;
using syntax.Net.Resilience;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Tests of the policies AddResilience registers
    /// </summary>
    public class AddResilienceTests
    {
        /// <summary>
        /// Cache entry used by the cache tests
        /// </summary>
        const string CacheEntry = "Name=c;Type=Cache;CacheDuration=5";

        /// <summary>
        /// Builds configuration from policy entries ("Key=Value;..." each, AddToRepository by
        /// default) and further key/value pairs
        /// </summary>
        static IConfigurationRoot Config(string[] policies, params (string Key, string Value)[] values)
        {
            var data = new Dictionary<string, string>();
            for (var i = 0; i < policies.Length; i++)
                foreach (var pair in ("AddToRepository=true;" + policies[i]).Split(';'))
                    data[$"{ResiliencePolicySettings.Resilience}:Policies:{i}:{pair.Split('=')[0]}"] = pair.Split('=')[1];
            foreach (var (key, value) in values) data[key] = value;
            return new ConfigurationBuilder().AddInMemoryCollection(data).Build();
        }

        /// <summary>
        /// Registers the memory cache and AddResilience as a host does, and resolves the registry
        /// </summary>
        static (ServiceProvider, IReadOnlyPolicyRegistry<string>) Build(IConfiguration configuration)
        {
            var services = new ServiceCollection().AddMemoryCache().AddResilience(configuration);
            var provider = services.BuildServiceProvider();
            return (provider, provider.GetService<IReadOnlyPolicyRegistry<string>>());
        }

        /// <summary>
        /// Polly context with the keys the policies read
        /// </summary>
        static Context NewContext(string operationKey = "op") =>
            new(operationKey, new Dictionary<string, object> { ["requestID"] = 1, ["clientTimeout"] = 1 });

        /// <summary>
        /// Runs Cache policy "c" on a delegate that counts its runs, and returns the status it wrote
        /// </summary>
        static async Task<CachePolicyOperationStatus> RunCache(IReadOnlyPolicyRegistry<string> registry, string key,
            Action onRun, bool skipCaching = false)
        {
            var context = NewContext(key);
            if (skipCaching) context["skipCaching"] = true;
            var value = await registry.Get<IAsyncPolicy<string>>("c")
                .ExecuteAsync(_ => { onRun(); return Task.FromResult("value of " + key); }, context);
            Assert.Equal("value of " + key, value);
            return (CachePolicyOperationStatus)(int)context["status"];
        }

        /// <summary>
        /// Without policies the registry and the cache provider resolve to null
        /// </summary>
        [Fact]
        public void NoPolicies_RegistryAndCacheProviderAreNull()
        {
            var (provider, registry) = Build(Config([]));
            Assert.Null(registry);
            Assert.Null(provider.GetService<IAsyncCacheProvider<string>>());
        }

        /// <summary>
        /// Retry retries handled codes and transport errors, and nothing else
        /// </summary>
        [Fact]
        public async Task Retry_RetriesHandledCodesAndTransportErrorsOnly()
        {
            var (_, registry) = Build(Config(["Name=r;Type=Retry;MaxRetries=1;HandledResultStatusCodes:0=503"]));
            var retry = registry.Get<IAsyncPolicy<HttpResponseMessage>>("r");

            var calls = 0;
            var context = NewContext();
            var response = await retry.ExecuteAsync(_ => Task.FromResult(
                new HttpResponseMessage(++calls == 1 ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.OK)), context);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(1, context["cntRetries"]);

            calls = 0;
            await retry.ExecuteAsync(_ => ++calls == 1
                ? throw new HttpRequestException()
                : Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)), NewContext());
            Assert.Equal(2, calls);

            calls = 0;
            context = NewContext();
            response = await retry.ExecuteAsync(_ => { calls++; return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound)); }, context);
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Equal(1, calls);
            Assert.False(context.ContainsKey("cntRetries"));
        }

        /// <summary>
        /// A delegate slower than the timeout is rejected
        /// </summary>
        [Fact]
        public async Task Timeout_RejectsSlowCall()
        {
            var (_, registry) = Build(Config(["Name=t;Type=Timeout;TimeoutSeconds=1"]));
            await Assert.ThrowsAsync<TimeoutRejectedException>(() => registry.Get<IAsyncPolicy<HttpResponseMessage>>("t")
                .ExecuteAsync(async (_, ct) => { await Task.Delay(10000, ct); return new HttpResponseMessage(); },
                    NewContext(), CancellationToken.None));
        }

        /// <summary>
        /// A call beyond the slots and the queue is rejected
        /// </summary>
        [Fact]
        public async Task Bulkhead_RejectsCallBeyondSlotsAndQueue()
        {
            var (_, registry) = Build(Config(["Name=b;Type=Bulkhead;MaxRequestSlots=1;MaxRequestQueueSlots=0"]));
            var bulkhead = registry.Get<IAsyncPolicy<HttpResponseMessage>>("b");
            var gate = new TaskCompletionSource<HttpResponseMessage>();
            var first = bulkhead.ExecuteAsync(_ => gate.Task, NewContext());
            await Assert.ThrowsAsync<BulkheadRejectedException>(() =>
                bulkhead.ExecuteAsync(_ => Task.FromResult(new HttpResponseMessage()), NewContext()));
            gate.SetResult(new HttpResponseMessage());
            await first;
        }

        /// <summary>
        /// On IMemoryCache the second call is served from the cache, and skipCaching stores nothing
        /// </summary>
        [Fact]
        public async Task Cache_OnMemoryCache_ServesSecondCallAndHonoursSkipCaching()
        {
            var (_, registry) = Build(Config([CacheEntry]));
            var runs = 0;
            Assert.Equal(CachePolicyOperationStatus.PutSuccess, await RunCache(registry, "k", () => runs++));
            Assert.Equal(CachePolicyOperationStatus.GetSuccess, await RunCache(registry, "k", () => runs++));
            Assert.Equal(1, runs);

            Assert.Equal(CachePolicyOperationStatus.GetMiss, await RunCache(registry, "s", () => runs++, skipCaching: true));
            Assert.Equal(CachePolicyOperationStatus.GetMiss, await RunCache(registry, "s", () => runs++, skipCaching: true));
            Assert.Equal(3, runs);
        }

        /// <summary>
        /// The Memory provider stores the cached value in the distributed memory cache
        /// </summary>
        [Fact]
        public async Task Cache_OnDistributedMemoryCache_ServesSecondCall()
        {
            var (provider, registry) = Build(Config([CacheEntry], ("DistributedCache:Provider", "Memory")));
            Assert.Equal(CachePolicyOperationStatus.PutSuccess, await RunCache(registry, "k", () => { }));
            Assert.Equal(CachePolicyOperationStatus.GetSuccess, await RunCache(registry, "k", () => { }));
            Assert.Equal("value of k", provider.GetRequiredService<IDistributedCache>().GetString("k"));
        }

        /// <summary>
        /// The Redis provider shares the cache between two service providers through Redis
        /// </summary>
        [Fact]
        public async Task Cache_OnRedis_ServesSecondCallFromRedis()
        {
            var configuration = Config([CacheEntry], ("DistributedCache:Provider", "Redis"),
                ("DistributedCache:RedisConnection", Environment.GetEnvironmentVariable("REDIS_CONNECTION") ?? "localhost"),
                ("DistributedCache:RedisInstanceName", "tests:"));
            var key = Guid.NewGuid().ToString();
            var (provider, registry) = Build(configuration);
            Assert.IsType<RedisCacheService>(provider.GetRequiredService<IDistributedCache>());
            Assert.Equal(CachePolicyOperationStatus.PutSuccess, await RunCache(registry, key, () => { }));

            var runs = 0;
            var (_, otherRegistry) = Build(configuration);
            Assert.Equal(CachePolicyOperationStatus.GetSuccess, await RunCache(otherRegistry, key, () => runs++));
            Assert.Equal(0, runs);
        }

        /// <summary>
        /// A Wrap runs its entries in order: the outer Retry retries the inner Timeout's rejection
        /// </summary>
        [Fact]
        public async Task Wrap_RunsEntriesInOrder()
        {
            var (_, registry) = Build(Config(["Name=r;Type=Retry;MaxRetries=1", "Name=t;Type=Timeout;TimeoutSeconds=1",
                "Name=w;Type=Wrap;Policies:0=r;Policies:1=t"]));
            var calls = 0;
            var context = NewContext();
            var response = await registry.Get<IAsyncPolicy<HttpResponseMessage>>("w").ExecuteAsync(async (_, ct) =>
            {
                if (++calls == 1) await Task.Delay(10000, ct);
                return new HttpResponseMessage(HttpStatusCode.OK);
            }, context, CancellationToken.None);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(1, context["cntRetries"]);
        }

        /// <summary>
        /// Disabled entries and entries not added to the repository are not registered, a Wrap
        /// skips a Cache entry and runs a single remaining policy, and a Wrap listed before its
        /// inner entries throws when the registry is built
        /// </summary>
        [Fact]
        public async Task Registry_SkipsDisabledAndUnaddedEntries_AndWrapNeedsEarlierEntries()
        {
            var (_, cacheRegistry) = Build(Config([CacheEntry, "Name=r;Type=Retry;MaxRetries=1",
                "Name=w;Type=Wrap;Policies:0=c;Policies:1=r"]));
            var response = await cacheRegistry.Get<IAsyncPolicy<HttpResponseMessage>>("w")
                .ExecuteAsync(_ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)), NewContext());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);

            var (_, registry) = Build(Config(["Name=d;Type=Timeout;TimeoutSeconds=1;Disabled=true",
                "Name=n;Type=Timeout;TimeoutSeconds=1;AddToRepository=false", "Name=t;Type=Timeout;TimeoutSeconds=1",
                "Name=r;Type=Retry;MaxRetries=1", "Name=w;Type=Wrap;Policies:0=d;Policies:1=n;Policies:2=r;Policies:3=t"]));
            Assert.False(registry.ContainsKey("d"));
            Assert.False(registry.ContainsKey("n"));
            Assert.True(registry.ContainsKey("w"));

            var exception = Assert.Throws<Exception>(() => Build(Config(["Name=w;Type=Wrap;Policies:0=t",
                "Name=t;Type=Timeout;TimeoutSeconds=1"])));
            Assert.Contains("None of its wrapped/inner policies", exception.Message);
        }

        /// <summary>
        /// A configuration reload rebuilds the registry: a removed policy is gone, a new one is there,
        /// and a Cache entry new on reload (no cache provider) registers nothing
        /// </summary>
        [Fact]
        public void Reload_RebuildsRegistry()
        {
            var configuration = Config(["Name=t1;Type=Timeout;TimeoutSeconds=1"]);
            var (_, registry) = Build(configuration);
            Assert.True(registry.ContainsKey("t1"));

            configuration["Resilience:Policies:0:Name"] = "t2";
            configuration["Resilience:Policies:1:Name"] = "c";
            configuration["Resilience:Policies:1:Type"] = "Cache";
            configuration["Resilience:Policies:1:AddToRepository"] = "true";
            configuration["Resilience:Policies:2:Name"] = "t3";
            configuration["Resilience:Policies:2:Type"] = "Timeout";
            configuration["Resilience:Policies:2:AddToRepository"] = "true";
            configuration["Resilience:Policies:2:TimeoutSeconds"] = "1";
            configuration.Reload();
            Assert.False(registry.ContainsKey("t1"));
            Assert.True(registry.ContainsKey("t2"));
            Assert.False(registry.ContainsKey("c"));
            Assert.True(registry.ContainsKey("t3"));
        }
    }
}
