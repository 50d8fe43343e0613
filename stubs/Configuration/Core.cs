// Stand-in for the maker's unpublished TELTATRO.Configuration.Core package.

namespace TELTATRO.Configuration.Core
{
    public enum ConfigurationFetchStatus
    {
        Changed,
        NotModified,
        Unavailable
    }

    /// <summary>
    /// The settings the configuration service serves for one application and environment, as flat
    /// configuration keys, with the ETag of that version.
    /// </summary>
    public class AppEnvironmentConfiguration
    {
        public string? ETag { get; set; }
        public Dictionary<string, string?> Settings { get; set; } = new();
    }

    public class ConfigurationFetchResult
    {
        public ConfigurationFetchStatus Status { get; private init; }
        public AppEnvironmentConfiguration? Configuration { get; private init; }

        public static ConfigurationFetchResult Changed(AppEnvironmentConfiguration configuration) =>
            new() { Status = ConfigurationFetchStatus.Changed, Configuration = configuration };

        public static ConfigurationFetchResult NotModified() => new() { Status = ConfigurationFetchStatus.NotModified };

        public static ConfigurationFetchResult Unavailable() => new() { Status = ConfigurationFetchStatus.Unavailable };
    }

    public interface IConfigurationFetcher
    {
        Task<ConfigurationFetchResult> Fetch(string? currentETag, CancellationToken cancellationToken);
    }
}
