// Stand-in for the maker's unpublished TELTATRO.Configuration.Client package.

using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using TELTATRO.Configuration.Core;

namespace TELTATRO.Configuration.Client
{
    public class B3ConfigurationOptions
    {
        public string ConfigurationAPIBaseURL { get; set; } = string.Empty;
        public string EnvironmentName { get; set; } = string.Empty;
        public string TenantCode { get; set; } = string.Empty;
        public string AppCode { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public string SectionPrefix { get; set; } = string.Empty;
        public string[]? SharedGroups { get; set; }
        public bool AllowInsecureTransport { get; set; }
        public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Reads configuration/{TenantCode}/{AppCode}/{EnvironmentName} relative to the client's BaseAddress.
    /// </summary>
    public class HttpConfigurationFetcher(HttpClient httpClient, B3ConfigurationOptions options) : IConfigurationFetcher
    {
        public async Task<ConfigurationFetchResult> Fetch(string? currentETag, CancellationToken cancellationToken)
        {
            string path = $"configuration/{Uri.EscapeDataString(options.TenantCode)}/{Uri.EscapeDataString(options.AppCode)}/" +
                $"{Uri.EscapeDataString(options.EnvironmentName)}?appVersion={Uri.EscapeDataString(options.AppVersion)}";
            if (options.SharedGroups is { Length: > 0 })
            {
                path += "&sharedGroups=" + Uri.EscapeDataString(string.Join(',', options.SharedGroups));
            }
            using HttpRequestMessage request = new(HttpMethod.Get, path);
            if (!string.IsNullOrEmpty(currentETag))
            {
                request.Headers.TryAddWithoutValidation("If-None-Match", currentETag);
            }

            HttpResponseMessage response;
            try
            {
                response = await httpClient.SendAsync(request, cancellationToken);
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                return ConfigurationFetchResult.Unavailable();
            }

            using (response)
            {
                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    return ConfigurationFetchResult.NotModified();
                }
                if ((int)response.StatusCode >= 500)
                {
                    return ConfigurationFetchResult.Unavailable();
                }
                response.EnsureSuccessStatusCode();
                var configuration = await response.Content.ReadFromJsonAsync<AppEnvironmentConfiguration>(cancellationToken)
                    ?? throw new InvalidOperationException($"The configuration service answered '{path}' with no configuration.");
                configuration.ETag = response.Headers.ETag?.Tag ?? configuration.ETag;
                return ConfigurationFetchResult.Changed(configuration);
            }
        }
    }

    public static class B3ConfigurationBuilderExtensions
    {
        /// <summary>
        /// Adds the served settings after the existing sources, loads them now and polls for changes.
        /// </summary>
        public static IConfigurationBuilder AddB3Configuration(this IConfigurationBuilder builder, B3ConfigurationOptions options, IConfigurationFetcher fetcher) =>
            builder.Add(new B3ConfigurationSource(options, fetcher));
    }

    internal sealed class B3ConfigurationSource(B3ConfigurationOptions options, IConfigurationFetcher fetcher) : IConfigurationSource
    {
        public IConfigurationProvider Build(IConfigurationBuilder builder) => new B3ConfigurationProvider(options, fetcher);
    }

    internal sealed class B3ConfigurationProvider(B3ConfigurationOptions options, IConfigurationFetcher fetcher) : ConfigurationProvider, IDisposable
    {
        private string? _eTag;
        private Timer? _pollTimer;

        /// <summary>
        /// Fail-closed: with nothing served and nothing held, loading throws.
        /// </summary>
        public override void Load()
        {
            if (!Refresh() && _eTag == null)
            {
                throw new InvalidOperationException(
                    $"The central configuration plane at '{options.ConfigurationAPIBaseURL}' served no configuration, and no last-known-good copy exists.");
            }
            _pollTimer ??= new Timer(_ => Poll(), null, options.PollInterval, options.PollInterval);
        }

        private void Poll()
        {
            try
            {
                if (Refresh())
                {
                    OnReload();
                }
            }
            catch (Exception)
            {
                // A failed poll keeps the settings already held; the next poll tries again.
            }
        }

        private bool Refresh()
        {
            var result = fetcher.Fetch(_eTag, CancellationToken.None).GetAwaiter().GetResult();
            if (result.Status != ConfigurationFetchStatus.Changed || result.Configuration == null)
            {
                return false;
            }
            Data = new Dictionary<string, string?>(result.Configuration.Settings, StringComparer.OrdinalIgnoreCase);
            _eTag = result.Configuration.ETag ?? string.Empty;
            return true;
        }

        public void Dispose() => _pollTimer?.Dispose();
    }
}
