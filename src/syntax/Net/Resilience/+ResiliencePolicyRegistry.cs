/*
 * Builds named Polly policies for HttpResponseMessage calls from the current
 * ResiliencePolicySettings and keeps them in a Polly registry that is refilled whenever the
 * options monitor reports new settings. The constructor stores the cache provider and the current
 * settings, then calls Init, which walks the configured list in order. Plain policies go through
 * CreateAndAddPolicy and AddOrUpdatePolicy, and Wrap entries combine policies already registered
 * earlier in the same pass. The policy callbacks read requestID from the Polly context, and
 * clientTimeout for timeouts, and write status and cntRetries back into it, so callers and
 * policies share that context.
 */
using Polly;
using Polly.Caching;
using Polly.Registry;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Polly.Timeout;

namespace syntax.Net.Resilience
{
    /// <summary>
    /// Interface of the resilience policy registry
    /// </summary>
    public interface IResiliencePolicyRegistry
    {
        /// <summary>
        /// Initializes the repository
        /// </summary>
        /// <param name="isInitialized">Is the repository already initialized by a previous call?</param>
        void Init(bool isInitialized);
    }
    /// <summary>
    /// Policy status codes for cache policy
    /// </summary>
    public enum CachePolicyOperationStatus
    {
        /// <summary>
        /// Written as an int into context["status"] by the cache policy callbacks; negative values
        /// mark provider errors, and positive ones a hit, a stored result or a miss.
        /// </summary>
        None = 0,
        GetSuccess = 1,
        PutSuccess = 2,
        GetMiss = 3,
        GetError = -1,
        PutError = -2
    }
    /// <summary>
    /// Resilience policy registry implementation 
    /// </summary>
    public sealed class ResiliencePolicyRegistry : PolicyRegistry, IResiliencePolicyRegistry
    {
        /// <summary>
        /// Caching provider instance
        /// </summary>
        private readonly IAsyncCacheProvider<string> CacheProvider;
        /// <summary>
        /// Replaced by the change callback before Init runs again, since Init reads the settings
        /// from this field rather than taking them as a parameter.
        /// </summary>
        private ResiliencePolicySettings ResiliencePoliciesSettingsOptions;

        /// <summary>
        /// Registry constructor [use only DI-injection]
        /// </summary>
        /// <param name="cacheProvider">Cache provider instance</param>
        /// <param name="resiliencePoliciesSettingsOptionsMonitor">Options instance</param>
        public ResiliencePolicyRegistry(IAsyncCacheProvider<string> cacheProvider,
            IOptionsMonitor<ResiliencePolicySettings> resiliencePoliciesSettingsOptionsMonitor)
        {
            CacheProvider = cacheProvider;

            ResiliencePoliciesSettingsOptions = resiliencePoliciesSettingsOptionsMonitor.CurrentValue;

            // The settings field must already be set here because Init reads it; when no policies
            // are configured, Init only logs a warning and the registry stays empty.
            Init(false); //Policy registry initialization when instance constructed

            //Reload policy registry when configuration changes
            resiliencePoliciesSettingsOptionsMonitor.OnChange((config) =>
            {
                Log.Information("Resilience policy settings changed. Reloading...");
                // Assigned before Init(true) so that the rebuild uses the new snapshot.
                ResiliencePoliciesSettingsOptions = config;
                Init(true);
            });
        }

        /// <summary>
        /// Initializes the policy registry with the given parameter [isInitialized]
        /// </summary>
        /// <param name="isInitialized">Is the policy registry already initialized by a previous call?</param>
        public void Init(bool isInitialized)
        {
            // With a missing or empty list the method returns before Clear, so on a reload the
            // policies registered earlier stay in place.
            if (ResiliencePoliciesSettingsOptions.Policies == null ||
                !ResiliencePoliciesSettingsOptions.Policies.Any())
            {
                Log.Warning("Warning: ResiliencePolicyRegistry init: No resilience policy settings found");
                return;
            }
            // Only on reload: dropping every policy first means that entries removed or disabled
            // in the new settings do not survive, and the rest are rebuilt from scratch.
            if (isInitialized) Clear();

            // Names registered so far in this pass; a Wrap entry may only use names that appear
            // earlier in the configured list. Example: Timeout "t", Retry "r", then Wrap "w" with
            // Policies ["r","t"] registers w, but if w is listed first, both names are missing,
            // each is skipped with a warning, and w then throws.
            List<string> policyDependenciesAdded = new();

            //Set up basic policies
            foreach (var item in ResiliencePoliciesSettingsOptions.Policies)
            {
                if (item.Disabled) continue; //Skip disabled policies
                if (item.Type != PolicyType.Wrap)
                {
                    // A plain policy not marked AddToRepository is never built, so no Wrap can
                    // reference it either.
                    if (!item.AddToRepository) continue;
                    CreateAndAddPolicy(item);
                    policyDependenciesAdded.Add(item.Name);
                }
                else
                {
                    var policies = new List<IAsyncPolicy<HttpResponseMessage>>();
                    if (item.Policies != null && item.Policies.Any())
                    {
                        foreach (var p in item.Policies)
                        {
                            if (!policyDependenciesAdded.Contains(p))
                            {
                                Log.Warning("Policy {Policy}: Wrapped inner/policy {WrappedPolicy} not found. Probably inactivated or not added to repository by configuration. Also mind order in configuration.",
                                    item.Name, p);
                                continue;
                            }

                            // A Cache policy is typed for string results, and an entry of no
                            // built type registers nothing: neither can join the HTTP wrap, so
                            // each is skipped with a warning like a missing name.
                            TryGet<IsPolicy>(p, out var registered);
                            var policy = registered as IAsyncPolicy<HttpResponseMessage>;
                            if (policy == null)
                            {
                                Log.Warning("Policy {Policy}: Wrapped/inner policy {WrappedPolicy} skipped: not a policy for HTTP responses.",
                                    item.Name, p);
                                continue;
                            }

                            policies.Add(policy);
                        }
                    }

                    // A Wrap not marked AddToRepository still resolves its inner names and logs
                    // any missing ones, but it registers nothing.
                    if (item.AddToRepository)
                    {
                        // This exception leaves Init; on a reload after Clear, the registry keeps
                        // only the policies added before this entry.
                        if (!policies.Any())
                            throw new Exception(
                                $"Policy {item.Name}: None of its wrapped/inner policies found active. Probably inactivated or not added to repository by configuration. Also mind order in configuration.");

                        // Polly nests the array in order, so the first listed inner policy is
                        // outermost and the last sits closest to the HTTP call. Polly needs two
                        // policies to wrap, so a single one is paired with a no-op.
                        if (policies.Count == 1) policies.Add(Policy.NoOpAsync<HttpResponseMessage>());
                        var policy = Policy.WrapAsync(policies.ToArray()).WithPolicyKey(item.Name);
                        AddOrUpdatePolicy(item.Name, policy);
                        policyDependenciesAdded.Add(item.Name);
                    }
                }
            }
        }
        /// <summary>
        /// Polly default retry status codes
        /// </summary>
        static readonly HttpStatusCode[] POLICY_RETRY_STATUSCODES = new[]
        {
            HttpStatusCode.RequestTimeout, // 408
            HttpStatusCode.InternalServerError, // 500
            HttpStatusCode.BadGateway, // 502
            HttpStatusCode.ServiceUnavailable, // 503
            HttpStatusCode.GatewayTimeout // 504
        };
        /// <summary>
        /// Adds or updates registry with the given or modified policy
        /// </summary>
        /// <param name="policyName">Policy name</param>
        /// <param name="policy">Policy reference</param>
        /// <returns>Policy</returns>
        public IsPolicy AddOrUpdatePolicy(string policyName, IsPolicy policy)
        {
            // Overwriting through the indexer lets a later entry with the same name replace an
            // earlier one, where Add alone would throw on the duplicate key.
            if (ContainsKey(policyName))
            {
                this[policyName] = policy;
            }
            else
            {
                Add(policyName, policy);
            }

            return policy;
        }
        /// <summary>
        /// Create and add new policies for provided/configured policy types
        /// </summary>
        /// <param name="config">Resilience policy configuration instance</param>
        /// <returns>Policy</returns>
        public IsPolicy CreateAndAddPolicy(ResiliencePolicyConfig config)
        {
            // Only the four plain policy types are built; any other type, including None and Wrap,
            // returns null and registers nothing.
            switch (config.Type)
            {
                case PolicyType.Bulkhead:
                    {
                        // Up to MaxRequestSlots calls run at once and up to MaxRequestQueueSlots
                        // more wait; further calls are rejected and the callback below runs.
                        var policy = Policy.BulkheadAsync<HttpResponseMessage>(config.MaxRequestSlots, config.MaxRequestQueueSlots,
                            (context) =>
                            {
                                // Looks up the bulkhead registered under config.Name to report its
                                // free execution and queue slots at the moment of rejection.
                                var bulkHeadPolicy = this.Get<Polly.Bulkhead.IBulkheadPolicy>(config.Name);
                                // Like the other callbacks here, this reads context["requestID"]
                                // through the indexer, so executions are expected to put requestID
                                // into the Polly context.
                                Log.Information(
                                    "Policy {Policy}: Request #{RequestID} Rejected - connections throttled to {MaxConnections}. Bulkhead status: {CntBulkheadAvailableSlots}/{CntBulkheadAvailableQueue}",
                                    context.PolicyKey, context["requestID"], config.MaxRequestSlots, bulkHeadPolicy.BulkheadAvailableCount,
                                    bulkHeadPolicy.QueueAvailableCount);
                                return Task.CompletedTask;
                            }).WithPolicyKey(config.Name);
                        AddOrUpdatePolicy(config.Name, policy);
                        return policy;
                    }
                case PolicyType.Cache:
                    {
                        // Without a provider (no Cache entry at registration), Polly cannot build
                        // the policy, so the entry is logged and registers nothing.
                        if (CacheProvider == null)
                        {
                            Log.Error("Policy {Policy}: CacheProvider is null although this is a caching policy type", config.Name);
                            return null;
                        }
                        // Polly's cache policy keys entries by the execution's operation key, and
                        // the delegates after the TTL set context["status"] for a hit, a miss, a
                        // stored result, or a get or put error.
                        var policy = Policy.CacheAsync(CacheProvider,
                            new ResultTtl<string>((context, result) =>
                            {
                                // When the context holds a skipCaching value that converts to
                                // true, the TTL is zero, and Polly does not store a result with a
                                // zero TTL.
                                if (context.TryGetValue("skipCaching", out var skipCaching) && Convert.ToBoolean(skipCaching))
                                {
                                    Log.Information("Policy {Policy}: Request #{RequestID}: Caching skipped", context.PolicyKey,
                                        context["requestID"]);
                                    return new Ttl(TimeSpan.Zero, config.SlidingExpiration);
                                }
                                // CacheDuration is read in minutes or seconds by precision: 5 with
                                // Minutes gives 5 minutes, and 5 with Seconds gives 5 seconds. A
                                // duration of 0 gives a zero TTL, so nothing is stored.
                                var duration = config.CacheDurationPrecision == DateTimePrecision.Minutes
                                    ? TimeSpan.FromMinutes(config.CacheDuration)
                                    : TimeSpan.FromSeconds(config.CacheDuration);
                                return new Ttl(duration, config.SlidingExpiration);
                            }),
                            (context, key) =>
                            {
                                Log.Information("Policy {Policy}: Request #{RequestID} provided from cache", context.PolicyKey,
                                    context["requestID"]);
                                context["status"] = (int)CachePolicyOperationStatus.GetSuccess;
                            },
                            (context, key) =>
                            {
                                context["status"] = (int)CachePolicyOperationStatus.GetMiss;
                            },
                            (context, key) =>
                            {
                                Log.Information("Policy {Policy}: Request #{RequestID} cached", context.PolicyKey,
                                    context["requestID"]);
                                context["status"] = (int)CachePolicyOperationStatus.PutSuccess;
                            },
                            (context, key, exception) => { context["status"] = (int)CachePolicyOperationStatus.GetError; },
                            (context, key, exception) => { context["status"] = (int)CachePolicyOperationStatus.PutError; }
                        ).WithPolicyKey(config.Name);
                        AddOrUpdatePolicy(config.Name, policy);
                        return policy;
                    }
                case PolicyType.Retry:
                    {
                        // Retries on transport errors, cancellations, Polly timeout rejections and
                        // responses whose status code is in HandledResultStatusCodes; with that
                        // list empty, no response result is retried.
                        var retryPolicy = Policy.Handle<HttpRequestException>()
                            .Or<TaskCanceledException>()
                            .OrResult<HttpResponseMessage>(r => config.HandledResultStatusCodes.Contains((int)r.StatusCode))
                            .Or<TimeoutRejectedException>();
                        var policy = retryPolicy.WaitAndRetryAsync(config.MaxRetries, retryAttempt =>
                                        {
                                            // Linear backoff of retryAttempt seconds: with
                                            // MaxRetries 3 the waits are 1, 2 and 3 seconds, 6
                                            // seconds in all.
                                            return TimeSpan.FromSeconds(retryAttempt);
                                        },
                                        (exception, timespan, retryAttempt, context) =>
                                        {
                                            // Overwritten on each retry, so after execution it
                                            // holds the number of the last retry made.
                                            context["cntRetries"] = retryAttempt;
                                            Log.Information(
                                                "Policy {Policy}: Request #{RequestID}: Retry #{RetryAttempt}",
                                                context.PolicyKey, context["requestID"], retryAttempt);
                                        }
                                    ).WithPolicyKey(config.Name);
                        AddOrUpdatePolicy(config.Name, policy);
                        return policy;
                    }
                case PolicyType.Timeout:
                    {
                        // TimeoutSeconds is the limit per execution; the callback also reads
                        // context["clientTimeout"], so callers are expected to supply it too.
                        var policy = Policy.TimeoutAsync(config.TimeoutSeconds, (context, timespan, task) =>
                        {
                            Log.Information("Policy {Policy}: Request #{RequestID} timed out after [Client: {ClientTimeout} / Policy: {PolicyTimeout}] sec", 
                                context.PolicyKey, context["requestID"], context["clientTimeout"], config.TimeoutSeconds);
                            // The timed-out task may still finish later; this continuation logs
                            // its fault when it does, and the null check covers a callback that
                            // gets no task.
                            task?.ContinueWith(t =>
                            {
                                if (t.IsFaulted)
                                    Log.Error(
                                        "Policy {Policy}: Request #{RequestID} at {OperationKey}: execution timed out after {Timeout} sec. Reason: {Message}",
                                        context.PolicyKey, context["requestID"], context.OperationKey, timespan.TotalSeconds,
                                        t.Exception.Message);
                            });
                            return Task.CompletedTask;
                        }).WithPolicyKey(config.Name);

                        // The timeout policy is non-generic; converting it lets Init fetch it as
                        // IAsyncPolicy<HttpResponseMessage> and wrap it with the other policies.
                        var asyncPolicy = policy.AsAsyncPolicy<HttpResponseMessage>();
                        AddOrUpdatePolicy(config.Name, asyncPolicy);
                        return asyncPolicy;
                    }
                default:
                    return null;
            }
        }
    }
}
