/*
 * Plain settings types bound from the Resilience configuration section: a container holding an
 * ordered list of policy entries, each naming a policy, its type and the limits the registry reads
 * for that type. Entry order matters, because a Wrap entry can only use policies listed before it.
 * HandledResultStatusCodes starts as an empty list, so a Retry entry without it retries only on
 * exceptions.
 */
using System;
using System.Collections.Generic;

namespace syntax.Net.Resilience
{
    /// <summary>
    /// Generic type as a part of resilience policy configuration
    /// </summary>
    public enum GenericType
    {
        String,
        HttpResponseMessage
    }
    /// <summary>
    /// Policy type as a part of resilience policy configuration
    /// </summary>
    public enum PolicyType
    {
        /// <summary>
        /// Default value, so an entry without a Type binds to None, which the registry does not
        /// build.
        /// </summary>
        None,
        Bulkhead,
        Cache,
        Retry,
        Timeout,
        /// <summary>
        /// Combines the entries named in Policies instead of being built on its own.
        /// </summary>
        Wrap
    }
    /// <summary>
    /// DateTime precision
    /// </summary>
    public enum DateTimePrecision
    {
        /// <summary>
        /// First member, so an entry without CacheDurationPrecision is read as minutes.
        /// </summary>
        Minutes,
        Seconds
    }
    /// <summary>
    /// Resilience configuration settings
    /// </summary>
    public class ResiliencePolicyConfig
    {
        /// <summary>
        /// Policy name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Policy type
        /// </summary>
        public PolicyType Type { get; set; }
        /// <summary>
        /// Generic type
        /// </summary>
        public GenericType GenericType { get; set; }
        /// <summary>
        /// Effective instance in registry
        /// </summary>
        public bool AddToRepository { get; set; }
        /// <summary>
        /// Bulkhead policy max request slots
        /// </summary>
        public int MaxRequestSlots { get; set; }
        /// <summary>
        /// Bulkhead policy max queue slots
        /// </summary>
        public int MaxRequestQueueSlots { get; set; }
        /// <summary>
        /// Retry policy max retries
        /// </summary>
        public int MaxRetries { get; set; }
        /// <summary>
        /// Timeout policy timeout in seconds
        /// </summary>
        public int TimeoutSeconds { get; set; }
        /// <summary>
        /// Cache policy sliding expiry
        /// </summary>
        public bool SlidingExpiration { get; set; }
        /// <summary>
        /// Cache policy cache duration (off: zero)
        /// </summary>
        public int CacheDuration { get; set; }
        /// <summary>
        /// Policy is disabled (not in use)
        /// </summary>
        public bool Disabled { get; set; }
        /// <summary>
        /// Cache policy cache duration precision
        /// </summary>
        public DateTimePrecision CacheDurationPrecision { get; set; }
        /// <summary>
        /// List of policies (of Wrap type)
        /// </summary>
        public List<string> Policies { get; set; } //optional: of Wrap policy
        /// <summary>
        /// Retry policy handled status codes
        /// </summary>
        public List<int> HandledResultStatusCodes { get; set; } = new List<int>();
    }
    /// <summary>
    /// Resilience setting container
    /// </summary>
    public class ResiliencePolicySettings
    {
        /// <summary>
        /// Name of the configuration section the settings are bound from.
        /// </summary>
        public const string Resilience = "Resilience";

        /// <summary>
        /// Resilience policy settings
        /// </summary>
        public List<ResiliencePolicyConfig> Policies { get; set; }
    }
}
