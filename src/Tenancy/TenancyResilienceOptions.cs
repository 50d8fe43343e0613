using System;

namespace TELTATRO.ServiceInfrastructure.Tenancy;

/// <summary>
/// Options for tenancy cache resilience, including startup retry behavior
/// and optional file-system caching.
/// </summary>
public sealed class TenancyResilienceOptions
{
    /// <summary>
    /// Cache strategy.
    /// </summary>
    public TenancyCacheStrategy CacheStrategy { get; set; }

    /// <summary>
    /// Path to the tenancy cache file (required when <see cref="CacheStrategy"/>
    /// is <see cref="TenancyCacheStrategy.FileSystem"/>).
    /// </summary>
    /// <example>"/var/cache/tenancy/tenancy.json"</example>
    public string CacheFilePath { get; set; }

    /// <summary>
    /// Throws InvalidOperationException on the first inconsistent setting it finds.
    /// </summary>
    internal void Validate()
    {
        // A whitespace-only path counts as missing.
        if (CacheStrategy == TenancyCacheStrategy.FileSystem &&
            string.IsNullOrWhiteSpace(CacheFilePath))
        {
            throw new InvalidOperationException(
                $"{nameof(TenancyResilienceOptions)}: {nameof(CacheFilePath)} is required when {nameof(CacheStrategy)} is {nameof(TenancyCacheStrategy.FileSystem)}.");
        }

        // The interval matters only when retries are on. A timeout of 30s with an interval of 0
        // throws, while a timeout of 0 with an interval of 0 passes because zero means no startup
        // retries.
        if (StartupRetryInterval <= TimeSpan.Zero && StartupRetryTimeout > TimeSpan.Zero)
        {
            throw new InvalidOperationException(
                $"{nameof(TenancyResilienceOptions)}: {nameof(StartupRetryInterval)} must be greater than zero when {nameof(StartupRetryTimeout)} is set.");
        }
    }

    /// <summary>
    /// Maximum time to keep retrying the initial tenant list fetch at startup.
    /// <see cref="TimeSpan.Zero"/> means no retries at startup (fail-fast).
    /// Defaults to <see cref="TimeSpan.Zero"/>.
    /// </summary>
    public TimeSpan StartupRetryTimeout { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// Delay between startup retry attempts.
    /// Must be greater than zero when <see cref="StartupRetryTimeout"/> is set.
    /// Defaults to 5 seconds.
    /// </summary>
    public TimeSpan StartupRetryInterval { get; set; } = TimeSpan.FromSeconds(5);
}
