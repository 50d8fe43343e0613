using System.Text.Json;
using System.Text.Json.Serialization;
using TELTATRO.Common.Logging;
using TELTATRO.Configuration.Client;
using TELTATRO.Configuration.Core;

namespace TELTATRO.ServiceInfrastructure.Configuration;

/// <summary>
/// An <see cref="IConfigurationFetcher"/> decorator that persists the last
/// successfully retrieved configuration to disk, and falls back to it when the
/// configuration service is unreachable.
///
/// A successful fetch (<see cref="ConfigurationFetchStatus.Changed"/>) refreshes
/// the on disk cache. An <see cref="ConfigurationFetchStatus.Unavailable"/> result
/// at startup (no in memory copy yet) is served from the cache when one exists,
/// so a brief outage of the configuration service does not leave a starting
/// consumer without its service endpoints.
/// </summary>
public sealed class LastKnownGoodConfigurationFetcher : IConfigurationFetcher
{
    /// <summary>
    /// Reads are case-insensitive and writes omit nulls. Changing either setting can change how
    /// existing cache files deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly IConfigurationFetcher _inner;
    private readonly string _cacheFilePath;
    private readonly IErrorLogger _errorLogger;

    /// <param name="inner">The underlying fetcher, typically the durable store fetcher.</param>
    /// <param name="cacheFilePath">
    /// Where the last known good configuration is persisted. The directory is
    /// created if it does not exist.
    /// </param>
    /// <param name="errorLogger">Logger for cache load and save issues.</param>
    public LastKnownGoodConfigurationFetcher(
        IConfigurationFetcher inner,
        string cacheFilePath,
        IErrorLogger errorLogger)
    {
        _inner = inner;
        _cacheFilePath = cacheFilePath;
        _errorLogger = errorLogger;
    }

    /// <summary>
    /// Only a Changed result that carries a configuration is written to disk. Other results pass
    /// through unchanged, except an Unavailable result at startup.
    /// </summary>
    public async Task<ConfigurationFetchResult> Fetch(string? currentETag, CancellationToken cancellationToken)
    {
        var result = await _inner.Fetch(currentETag, cancellationToken);

        if (result.Status == ConfigurationFetchStatus.Changed && result.Configuration is not null)
        {
            // Persist the new configuration before returning so the next
            // unavailable fetch has something to serve. A write failure is
            // logged inside PersistCache and never throws, so it cannot turn a
            // good fetch into a failure here.
            PersistCache(result.Configuration);
            return result;
        }

        // A null ETag is taken to mean nothing is held in memory yet. Once the caller holds an
        // ETag, an outage returns Unavailable and the caller keeps its own copy.
        if (result.Status == ConfigurationFetchStatus.Unavailable && currentETag is null)
        {
            // No in memory copy yet (start up). Serve the last known good copy
            // if there is one, otherwise return the unavailable result.
            var cached = LoadCache();
            if (cached is not null)
            {
                _errorLogger.AddWarningToErrorLog(
                    $"b3config unreachable at startup; serving last-known-good config from '{_cacheFilePath}'.");
                // The cached copy is returned as Changed so that the caller adopts it like a
                // freshly fetched configuration.
                return ConfigurationFetchResult.Changed(cached);
            }
        }

        return result;
    }

    private void PersistCache(AppEnvironmentConfiguration configuration)
    {
        // A blank path turns off persistence, and LoadCache then returns null as well.
        if (String.IsNullOrWhiteSpace(_cacheFilePath))
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(_cacheFilePath);
            if (!String.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Write to a temp file then move into place, so a crash mid-write
            // cannot leave a truncated, unreadable cache behind.
            var tempFilePath = _cacheFilePath + ".tmp";
            File.WriteAllText(tempFilePath, JsonSerializer.Serialize(configuration, SerializerOptions));
            // overwrite replaces the previous cache file in one move.
            File.Move(tempFilePath, _cacheFilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _errorLogger.AddToErrorLog(ex, $"Failed to persist last-known-good config to '{_cacheFilePath}'.");
        }
    }

    /// <summary>
    /// Returns null for a blank path, a missing file, unreadable or malformed JSON, or a file that
    /// holds a JSON null.
    /// </summary>
    private AppEnvironmentConfiguration? LoadCache()
    {
        if (String.IsNullOrWhiteSpace(_cacheFilePath) || !File.Exists(_cacheFilePath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(_cacheFilePath);
            return JsonSerializer.Deserialize<AppEnvironmentConfiguration>(json, SerializerOptions);
        }
        catch (Exception ex)
        {
            // Errors are swallowed, so a corrupt cache falls back to returning the Unavailable
            // result.
            _errorLogger.AddToErrorLog(ex, $"Failed to read last-known-good config from '{_cacheFilePath}'.");
            return null;
        }
    }
}
