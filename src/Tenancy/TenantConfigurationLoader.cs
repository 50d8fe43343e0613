/*
 * Builds a tenant catalog from two sources: a remote tenancy service and tenants listed in an
 * IConfiguration section. Remote tenants are fetched over HTTP and retried until a startup
 * timeout, then read from a JSON file cache if file caching is on, and each successful fetch
 * rewrites that file. The combined result can be held in an InMemoryCache. Remote tenants are set
 * into the IWritableTenantCatalog first and configuration tenants are appended after. A reload
 * handler is registered on the catalog, and static locks, the running reload task and a 10-second
 * cooldown are shared by all instances, so concurrent reloads in the process join one load.
 */
using TELTATRO.Common;
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging;
using TELTATRO.Common.Tenancy;
using TELTATRO.Common.Configuration;
using TELTATRO.ServiceInfrastructure.Caching;
using TELTATRO.ServiceInfrastructure.Common;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Diagnostics;


namespace TELTATRO.ServiceInfrastructure.Tenancy
{
    /// <summary>
    /// Loads tenants into an IWritableTenantCatalog from the tenancy service, a file cache and
    /// configuration, and manages throttled reloads of that catalog through static state shared
    /// across instances.
    /// </summary>
    public class TenantConfigurationLoader
    {
        internal const string DefaultAllTenantsConfigurationSectionName = "AppSettings:AllTenants";
        /// <summary>
        /// Key under which the whole (remote, local, data source) tuple is stored in the optional
        /// InMemoryCache, so every caller passing the same cache shares one entry.
        /// </summary>
        private const string TenantMemoryCacheKey = "TELTATRO.ServiceInfrastructure-tenant-cache-key";
        private readonly IEventLogger _eventLogger;
        private readonly TenancyResilienceOptions _resilienceOptions;
        /// <summary>
        /// Static, so all instances in the process serialise writes to the cache file through one
        /// lock; the count starts and peaks at one.
        /// </summary>
        private static readonly SemaphoreSlim _cacheLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards reads and writes of _activeReloadTask so concurrent reload requests either join
        /// the running reload or start exactly one new one.
        /// </summary>
        private static readonly SemaphoreSlim _reloadLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The reload started by the catalog's handler; callers that arrive while it is unfinished
        /// await it instead of starting another.
        /// </summary>
        private static Task _activeReloadTask;
        /// <summary>
        /// Starts at MinValue, so the cooldown check never blocks a reload before the first load
        /// has completed.
        /// </summary>
        private static DateTime _lastReloadCompletedUtc = DateTime.MinValue;
        /// <summary>
        /// A reload request within 10 seconds of the last completed load returns without loading;
        /// e.g. completion at t=0 blocks a request at t=5s but not one at t=11s.
        /// </summary>
        private static readonly TimeSpan _reloadCooldown = TimeSpan.FromSeconds(10);
        /// <summary>
        /// File caching needs both the FileSystem strategy and a non-blank path; if either is
        /// missing, no cache file is written or read.
        /// </summary>
        private bool IsFileCachingEnabled => _resilienceOptions.CacheStrategy == TenancyCacheStrategy.FileSystem
                                               && !string.IsNullOrWhiteSpace(_resilienceOptions.CacheFilePath);
        /// <summary>
        /// Number of file write or read attempts; the delay between them grows linearly, 100 ms
        /// then 200 ms, so at most 300 ms is spent sleeping.
        /// </summary>
        private const int MaxFileRetries = 3;
        private const int RetryDelayMs = 100;

        /// <summary>
        /// Uses default resilience options.
        /// </summary>
        public TenantConfigurationLoader(IEventLogger eventLogger)
            : this(eventLogger, null) { }

        public TenantConfigurationLoader(IEventLogger eventLogger, TenancyResilienceOptions resilienceOptions)
        {
            _eventLogger = eventLogger;
            // A null options argument is replaced by defaults, and Validate runs on either object
            // before any load uses the retry timeout, interval or cache path.
            _resilienceOptions = resilienceOptions ?? new TenancyResilienceOptions();
            _resilienceOptions.Validate();
        }

        /// <summary>
        /// load the tenant catalog from all possible sources.  the tenant configuration section is required.
        /// </summary>
        /// <param name="tenantCatalog">TenantCatalog to load the Tenants into</param>
        /// <param name="tenantClientConfiguration"></param>
        /// <param name="configuration"></param>
        /// <param name="configurationSectionName"></param>
        /// <param name="httpClientFactory"></param>
        /// <param name="tenantCache"></param>
        /// <param name="areaFilter"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>CommandResponse when completed</returns>
        public async Task<CommandResponse> LoadTenantsFromAllAvailableSources(
            IWritableTenantCatalog tenantCatalog,
            ITenancyClientConfiguration tenantClientConfiguration,
            IConfiguration configuration,
            IHttpClientFactory httpClientFactory = null,
            string configurationSectionName = DefaultAllTenantsConfigurationSectionName,
            InMemoryCache tenantCache = null,
            string areaFilter = null,
            System.Threading.CancellationToken cancellationToken = default,
            string triggeredBy = "direct-call")
        {
            // The triggeredBy value distinguishes the initial call from reloads started by the
            // catalog handler, which pass "tenant-catalog-retry".
            _eventLogger.AddToSystemLog($"LoadTenantsFromAllAvailableSources: TriggeredBy={triggeredBy}", LogMetaData.None);
            // define a function to get all tenants from all available sources
            Func<Task<(Tenant[] RemoteTenants, Tenant[] LocalTenants, string DataSource)>> getAllTenants = async () =>
            {
                Tenant[] remoteTenants;
                // Stays "UNKNOWN" when no service URL is configured, and that text then appears in
                // the returned message.
                var dataSource = "UNKNOWN";
                // An empty or null URL skips the service and its retry and file-cache fallback
                // entirely.
                if (string.IsNullOrEmpty(tenantClientConfiguration?.TenantConfigurationQueryUrl))
                {
                    // no client configuration was provided, so we can't get remote tenants via a service call
                    _eventLogger.AddToSystemLog($"LoadTenantsFromAllAvailableSources(): tenantClientConfiguration was invalid or missing.  " +
                                                        $"No tenants loaded from tenancy service.", LogMetaData.None);
                    remoteTenants = [];
                }
                else
                {
                    (remoteTenants, dataSource) = await GetRemoteTenantsWithResilience(
                        tenantClientConfiguration, httpClientFactory ?? new DefaultHttpClientFactory(), cancellationToken);
                }
                // Read inside the lambda, so when an InMemoryCache is used the configuration
                // tenants are cached together with the remote ones.
                var localTenants = GetTenantsFromConfiguration(configuration, configurationSectionName);
                return (remoteTenants, localTenants, dataSource);
            };

            try
            {
                // load the tenants from the source
                var tenantArrays = tenantCache == null
                    ? await getAllTenants()
                    : await tenantCache.GetOrSet(TenantMemoryCacheKey, async () => await getAllTenants());
                // The area filter runs after the cache lookup, so the cached tuple is not narrowed
                // by areaFilter and callers with different filters can share it.
                var filteredTenants = string.IsNullOrEmpty(areaFilter)
                    ? tenantArrays.RemoteTenants
                    : tenantArrays.RemoteTenants.Where(x => x.Area == areaFilter).ToArray();

                // load the tenants into the catalog
                var tenantsToLoad = string.Join(",", filteredTenants.Select(q => q.Code));
                // Remote tenants go in first; LoadTenantsManually below reads AllTenants back and
                // passes existing plus configuration tenants to SetTenants, so configuration
                // tenants are layered on top of this set.
                tenantCatalog.SetTenants(filteredTenants ?? Array.Empty<Tenant>());
                // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                var filtered = string.IsNullOrWhiteSpace(tenantClientConfiguration?.ApplicationTenantArea)
                                   ? "" : $"  ** filtered on '{tenantClientConfiguration.ApplicationTenantArea}' and '{areaFilter}' **";
                var commandResponseRemote = $"Got {filteredTenants.Length} tenants from {tenantArrays.DataSource}: {tenantsToLoad}  {filtered}";

                // Throws MalformedTenantConfigurationException only from
                // GetTenantsFromConfiguration inside getAllTenants; this call just appends
                // already-read local tenants.
                var commandResponseConfig = LoadTenantsFromConfiguration(tenantCatalog, tenantArrays.LocalTenants);

                if (tenantCatalog.AllTenants.Any())
                {
                    var tenantInfo = tenantCatalog.AllTenants.Values.Select(x => x.Code);
                    var tenants = string.Join(',', tenantInfo);
                    _eventLogger.AddToSystemLog($"Found Tenants: {tenants} (TriggeredBy={triggeredBy})", LogMetaData.None);

                    // Tenants without DataStoreConfigurations are skipped so SelectMany does not
                    // dereference null.
                    var dataStoreNames = tenantCatalog.AllTenants.Values
                        .Where(x => x.DataStoreConfigurations != null).SelectMany(x => x.DataStoreConfigurations.Values.Select(y => y.Name));
                    var dataStoreNamesStr = string.Join(',', dataStoreNames);
                    _eventLogger.AddToSystemLog("Found Data Stores: " + dataStoreNamesStr, LogMetaData.None);
                }

                // Set on each completed pass, including reloads started by the handler, so the
                // cooldown is measured from the most recent load.
                _lastReloadCompletedUtc = DateTime.UtcNow;
                // Registered on every load with the same arguments except tenantCache, so
                // handler-driven reloads always go back to the service and configuration instead
                // of the in-memory cache.
                tenantCatalog.SetReloadTenantsHandler(async (ct) =>
                {
                    await _reloadLock.WaitAsync(ct);
                    try
                    {
                        // Joining path: the lock is released before awaiting, so other callers can
                        // also see the running task and join it.
                        if (_activeReloadTask != null && !_activeReloadTask.IsCompleted)
                        {
                            var waitingTask = _activeReloadTask;
                            _reloadLock.Release();
                            await waitingTask;
                            return;
                        }
                        // Throttling path: a load finished less than _reloadCooldown ago, so the
                        // request returns without loading anything.
                        if (DateTime.UtcNow - _lastReloadCompletedUtc < _reloadCooldown)
                        {
                            _reloadLock.Release();
                            return;
                        }
                        // The reload runs this same method, which on completion updates
                        // _lastReloadCompletedUtc and registers a fresh handler.
                        _activeReloadTask = LoadTenantsFromAllAvailableSources(
                            tenantCatalog, tenantClientConfiguration, configuration,
                            httpClientFactory, configurationSectionName,
                            areaFilter: areaFilter, cancellationToken: ct,
                            triggeredBy: "tenant-catalog-retry");
                        // Released before the await so a long reload does not hold the lock; later
                        // callers see the unfinished task and join at the check above.
                        _reloadLock.Release();
                        await _activeReloadTask;
                    }
                    catch
                    {
                        // Release only at a count of zero, because with a maximum of one a second
                        // Release would throw SemaphoreFullException and hide the original
                        // exception.
                        if (_reloadLock.CurrentCount == 0) _reloadLock.Release();
                        throw;
                    }
                });

                // Success means the catalog holds at least one tenant from either source, even if
                // the service returned none.
                return new CommandResponse
                {
                    Message = commandResponseRemote + " " + commandResponseConfig.Message,
                    WasSuccessful = tenantCatalog.AllTenants.Any()
                };
            }
            catch (MalformedTenantConfigurationException e)
            {
                // Raised when a configured tenant lacks DataStoreConfigurations; the catalog may
                // already hold remote tenants, since configuration is read inside getAllTenants
                // before SetTenants runs only on the cached path.
                _eventLogger.AddToErrorLog(e, LogMetaData.None);
                return CommandResponse.FromError(e);
            }
            catch (Exception e)
            {
                _eventLogger.AddToErrorLog(e, LogMetaData.None);
                return CommandResponse.FromError(e);
            }
        }

        /// <summary>
        /// Public overload that reads the section itself and appends its tenants to whatever the
        /// catalog already holds; a malformed section becomes an error response without being
        /// logged.
        /// </summary>
        public CommandResponse LoadTenantsFromConfiguration(
            IWritableTenantCatalog tenantCatalog,
            IConfiguration configuration,
            string configurationSectionName = DefaultAllTenantsConfigurationSectionName)
        {
            try
            {
                var configTenants = GetTenantsFromConfiguration(configuration, configurationSectionName);
                return LoadTenantsFromConfiguration(tenantCatalog, configTenants);
            }
            catch (MalformedTenantConfigurationException e)
            {
                return CommandResponse.FromError(e);
            }
        }

        /// <summary>
        /// Calls GetRemoteTenants directly, so there is no retry loop and no file-cache fallback,
        /// although a successful call still rewrites the cache file when caching is enabled.
        /// </summary>
        public async Task<CommandResponse> LoadTenantsFromTenancyService(
            IWritableTenantCatalog tenantCatalog,
            ITenancyClientConfiguration tenantClientConfiguration,
            IHttpClientFactory httpClientFactory = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                var tenants = await GetRemoteTenants(tenantClientConfiguration, httpClientFactory ?? new DefaultHttpClientFactory(), _eventLogger, cancellationToken);
                if (tenants.Any())
                {
                    var commandResponse = LoadTenantsManually(tenantCatalog, tenants);
                    return new CommandResponse
                    {
                        Message = Environment.NewLine + "From Service: " + commandResponse.Message,
                        WasSuccessful = tenants.Any() && tenantCatalog.AllTenants.Any()
                    };
                }
                // Also reached when no URL or access key is configured, because GetRemoteTenants
                // then returns an empty array instead of throwing.
                return new CommandResponse { Message = "No tenants loaded from Tenancy Service.", WasSuccessful = false };
            }
            catch (Exception e)
            {
                _eventLogger.AddToErrorLog(e, LogMetaData.None);
                return CommandResponse.FromError(e);
            }
        }

        private CommandResponse LoadTenantsFromConfiguration(IWritableTenantCatalog tenantCatalog, Tenant[] configurationTenants)
        {
            // An empty array leaves the catalog untouched and reports failure.
            if (configurationTenants.Any())
            {
                var commandResponse = LoadTenantsManually(tenantCatalog, configurationTenants);
                return new CommandResponse
                {
                    Message = Environment.NewLine + "From Config: " + commandResponse.Message,
                        WasSuccessful = configurationTenants.Any() && tenantCatalog.AllTenants.Any()
                };
            }
            return new CommandResponse { Message = "No tenants loaded from Configuration.", WasSuccessful = false };
        }

        internal Tenant[] GetTenantsFromConfiguration(IConfiguration configuration, string configurationSectionName = DefaultAllTenantsConfigurationSectionName)
        {
            // A null configuration or section name yields an empty result instead of an exception.
            if (configuration == null || configurationSectionName == null)
            {
                _eventLogger.AddToSystemLog($"GetTenantsFromConfiguration(): no valid tenant configuration section found.  No tenants loaded from configuration.", LogMetaData.None);
                return Array.Empty<Tenant>();
            }
            var configTenantsSettings = configuration.GetSection(configurationSectionName);
            // Children are then addressed by index, so a section bound from an array is expected,
            // e.g. "AppSettings:AllTenants:0:DataStoreConfigurations".
            var tenantCount = configTenantsSettings.GetChildren().Count();
            for (var i = 0; i < tenantCount; i++)
            {
                var dsSection = configTenantsSettings.GetSection(i.ToString()).GetSection(nameof(Tenant.DataStoreConfigurations));
                // Any tenant entry without this element fails the whole load before binding, so no
                // partially valid list is returned.
                if (! dsSection.Exists())
                {
                    throw new MalformedTenantConfigurationException("DataStoreConfigurations element was not found in tenant configuration");
                }
            }
            var tenants = configTenantsSettings.Get<Tenant[]>();
            // Binding a missing or empty section returns null, mapped here to an empty array.
            return tenants ?? Array.Empty<Tenant>();
        }

        /// <summary>
        /// Load tenants manually
        /// </summary>
        /// <param name="tenantCatalog"></param>
        /// <param name="tenants"></param>
        /// <returns></returns>
        public CommandResponse LoadTenantsManually(IWritableTenantCatalog tenantCatalog, IEnumerable<Tenant> tenants)
        {
            // A null sequence is rejected, while an empty one simply re-sets the existing tenants
            // and reports failure.
            if (tenants == null)
            {
                throw new ArgumentNullException(nameof(tenants));
            }

            // The current catalog contents are copied first and new tenants appended; there is no
            // duplicate check here, so a tenant already present is passed to SetTenants again.
            var existingTenants = tenantCatalog.AllTenants.Select(q => q.Value).ToList();
            var tenantArray = tenants.ToArray();
            foreach (var tenant in tenantArray)
            {
                // Only tenants with data store configurations are added; others, including null
                // entries, are skipped but still listed by code in the message.
                if (tenant?.DataStoreConfigurations != null)
                {
                    // put the keys from the dictionary into the values
                    foreach (var dsConfiguration in tenant.DataStoreConfigurations.Where(dsConfiguration => dsConfiguration.Value != null))
                    {
                        // Each configuration takes its dictionary key as Name, e.g. a key
                        // "Primary" sets Value.Name to "Primary", so later code can use the name
                        // without the dictionary.
                        dsConfiguration.Value.Name = dsConfiguration.Key;
                    }
                    // Event store configurations are optional and named the same way when present.
                    if (tenant.EventStoreConfigurations != null)
                    {
                        foreach (var esConfiguration in tenant.EventStoreConfigurations.Where(esConfiguration => esConfiguration.Value != null))
                        {
                            esConfiguration.Value.Name = esConfiguration.Key;
                        }
                    }
                    existingTenants.Add(tenant);
                }
            }
            tenantCatalog.SetTenants(existingTenants);
            return new CommandResponse
            {
                Message = Environment.NewLine + "Manually: " + string.Join(",", tenantArray.Select(t => t.Code)),
                WasSuccessful = tenantArray.Any() && tenantCatalog.AllTenants.Any()
            };
        }

        /// <summary>
        /// GetRemoteTenantsWithResilience
        /// </summary>
        /// <param name="tenantClientConfiguration"></param>
        /// <param name="httpClientFactory"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        // ReSharper disable once UseAwaitUsing
        private async Task<(Tenant[] Tenants, string DataSource)> GetRemoteTenantsWithResilience(
        ITenancyClientConfiguration tenantClientConfiguration,
            IHttpClientFactory httpClientFactory,
            System.Threading.CancellationToken cancellationToken)
        {
            // Kept so the final exception can carry the most recent service failure as its inner
            // exception.
            Exception lastException = null;
            var stopwatch = Stopwatch.StartNew();
            var attempt = 0;

            // Step A: try to reach the tenancy service, retrying until timeout
            do
            {
                // Counts calls to the service for the log messages and final error text.
                attempt++;

                try
                {
                    var tenants = await GetRemoteTenants(tenantClientConfiguration, httpClientFactory, _eventLogger, cancellationToken);
                    // Logs only when earlier attempts failed, so a first-try success stays quiet.
                    if (attempt > 1)
                    {
                        _eventLogger.AddToSystemLog(
                            $"Tenancy service became available after {attempt} attempt(s) ({stopwatch.Elapsed.TotalSeconds:F1}s)",
                            LogMetaData.None);
                    }
                    // An empty array from GetRemoteTenants, for a missing access key, also counts
                    // as a service result and skips the fallback.
                    return (tenants, DataSource: "service");
                }
                catch (Exception ex)
                {
                    lastException = ex;

                    // Once the timeout has elapsed there is no point waiting, so control goes
                    // straight to the file-cache step.
                    if (stopwatch.Elapsed >= _resilienceOptions.StartupRetryTimeout)
                        break;

                    var remaining = _resilienceOptions.StartupRetryTimeout - stopwatch.Elapsed;
                    // The wait is capped at the time left; e.g. with a 30 s timeout, a 5 s
                    // interval and 27 s elapsed, remaining is 3 s and the wait is 3 s.
                    var delay = remaining < _resilienceOptions.StartupRetryInterval ? remaining : _resilienceOptions.StartupRetryInterval;

                    _eventLogger.AddToSystemLog(
                        $"Tenancy service unavailable (attempt {attempt}). Retrying in {delay.TotalSeconds:F0}s (timeout in {remaining.TotalSeconds:F0}s)...",
                        LogMetaData.None);

                    // A cancelled token makes Task.Delay throw from inside the catch block, which
                    // ends the method without trying the file cache.
                    await Task.Delay(delay, cancellationToken);
                }
            } while (stopwatch.Elapsed < _resilienceOptions.StartupRetryTimeout);

            // Step B: service unreachable after retry timeout — fall back to file cache
            if (IsFileCachingEnabled)
            {
                try
                {
                    // Throws if the file is missing or unreadable; that failure is logged below
                    // and the method moves on to the final exception.
                    var cachedTenants = GetTenantsFromCache(_resilienceOptions.CacheFilePath);
                    _eventLogger.AddToSystemLog(
                        $"Tenancy service unavailable after {attempt} attempt(s) ({stopwatch.Elapsed.TotalSeconds:F1}s). " +
                        $"Loaded {cachedTenants.Length} tenants from file cache: {_resilienceOptions.CacheFilePath}",
                        LogMetaData.None);
                    // The cached list was written before the ApplicationTenantArea filter in
                    // GetRemoteTenants and is returned here without it.
                    return (cachedTenants, DataSource: "file-cache");
                }
                catch (Exception cacheEx)
                {
                    _eventLogger.AddToErrorLog(cacheEx, "File cache fallback also failed at: " + _resilienceOptions.CacheFilePath,
                        LogMetaData.None);
                }
            }

            // Step C: all fallbacks exhausted — fail
            {
                // The message reports the URL, the attempt count, the elapsed time and whether the
                // file cache was tried, with the last service exception as inner exception.
                throw new Exception($"Could not get tenants from service '{tenantClientConfiguration?.TenantConfigurationQueryUrl}' " +
                                    $"after {attempt} attempt(s) ({stopwatch.Elapsed.TotalSeconds:F1}s)" +
                                    (IsFileCachingEnabled
                                        ? $", nor from file cache at '{_resilienceOptions.CacheFilePath}'"
                                        : " (file caching is disabled)"), lastException);
            }
        }

        // ReSharper disable once UseAwaitUsing
        internal async Task<Tenant[]> GetRemoteTenants(ITenancyClientConfiguration tenantClientConfiguration, IHttpClientFactory httpClientFactory, IEventLogger eventLogger, System.Threading.CancellationToken cancellationToken = default)
        {
            Tenant[] tenants;
            try
            {
                // Both the URL and the access key must be non-null; an empty string passes this
                // check.
                if (tenantClientConfiguration?.TenantConfigurationQueryUrl == null ||
                    tenantClientConfiguration.TenantConfigurationQueryAccessKey == null)
                {
                    // no client configuration was provided, so we can't load the tenants 
                    _eventLogger.AddToSystemLog($"GetRemoteTenants(): tenantClientConfiguration was invalid or missing.  " +
                                                        $"No tenants loaded from tenancy service.", LogMetaData.None);
                    return Array.Empty<Tenant>();
                }

                tenants = await GetTenantsFromTenantService(httpClientFactory,
                    tenantClientConfiguration?.TenantConfigurationQueryUrl,
                    tenantClientConfiguration?.TenantConfigurationQueryAccessKey, cancellationToken);
                // Written on every successful fetch, so the file holds the most recent service
                // response for the fallback in GetRemoteTenantsWithResilience.
                if (IsFileCachingEnabled)
                {
                    // Cache write failures are logged inside CacheTenants and never fail this
                    // fetch; the file holds the list as the service returned it, before the area
                    // filter below.
                    CacheTenants(tenants, _resilienceOptions.CacheFilePath);
                }
            }
            catch (Exception ex)
            {
                // The friendly wrapper is only logged; the original exception is rethrown so the
                // retry loop sees the real failure.
                var customException =
                    new SimpleFriendlyException("Could not get tenants from service at: " +
                        tenantClientConfiguration?.TenantConfigurationQueryUrl, "Check the configuration and tenancy service is running",
                        ex.ToString(), ex, null);
                eventLogger.AddToErrorLog(customException, LogMetaData.None);
                throw;
            }

            // Applied after caching, so only the returned array is narrowed to the application's
            // area.
            if (!string.IsNullOrWhiteSpace(tenantClientConfiguration?.ApplicationTenantArea))
            {
                tenants = tenants.Where(t => t.Area == tenantClientConfiguration.ApplicationTenantArea).ToArray();
            }

            return tenants;
        }

        // ReSharper disable once UseAwaitUsing
        private static async Task<Tenant[]> GetTenantsFromTenantService(IHttpClientFactory httpClientFactory, string tenantsCatalogURL, string accessKey, System.Threading.CancellationToken cancellationToken)
        {
            // ReSharper disable once UseAwaitUsing
            using (var client = CreateClient(httpClientFactory, accessKey))
            {
                // The body is read before the status check so a failed request's response text
                // ends up in the WebException message.
                var responseMessage = await client.GetAsync(tenantsCatalogURL, cancellationToken);
                var response = await responseMessage.Content.ReadAsStringAsync(cancellationToken);
                if (!responseMessage.IsSuccessStatusCode)
                {
                    throw new WebException($"Get request failed. Error: " + response);
                }
                // Newtonsoft.Json maps the JSON array to Tenant objects; the caller passes the
                // result on without a null check.
                return JsonConvert.DeserializeObject<Tenant[]>(response);
            }
        }

        private void CacheTenants(Tenant[] tenants, string tenantConfigurationCachePath)
        {
            // Waits at most 5 seconds for another writer in this process, then skips the write
            // instead of blocking the tenant load.
            if (!_cacheLock.Wait(TimeSpan.FromSeconds(5)))
            {
                _eventLogger.AddToSystemLog("CacheTenants: could not acquire lock, skipping cache write",
                    LogMetaData.None);
                return;
            }

            try
            {
                var directory = Path.GetDirectoryName(tenantConfigurationCachePath);
                // Creates the parent folder on first use; a bare file name has no directory part
                // and is written to the current directory.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var output = JsonConvert.SerializeObject(tenants);
                // Writing to a side file and then moving it over the target keeps readers from
                // seeing a half-written cache file.
                var tempPath = tenantConfigurationCachePath + ".tmp";
                for (var attempt = 1; attempt <= MaxFileRetries; attempt++)
                {
                    try
                    {
                        System.IO.File.WriteAllText(tempPath, output);
                        // Overwrite is true so an existing cache file is replaced in one step.
                        System.IO.File.Move(tempPath, tenantConfigurationCachePath, true);
                        return;
                    }
                    catch (IOException) when (attempt < MaxFileRetries)
                    {
                        Thread.Sleep(RetryDelayMs * attempt);
                    }
                }
                System.IO.File.WriteAllText(tempPath, output);
                System.IO.File.Move(tempPath, tenantConfigurationCachePath, true);
            }
            catch (Exception e)
            {
                // Failures are logged, never thrown, so caching can't make a service load fail.
                _eventLogger.AddToErrorLog(e, "tenants could not be loaded into cache",
                    LogMetaData.None);
            }
            finally
            {
                // Released in finally so a failed write never leaves the static lock held for
                // later writers.
                _cacheLock.Release();
            }
        }

        private Tenant[] GetTenantsFromCache(string tenantConfigurationCachePath)
        {
            // A missing file throws, which the file-cache step treats as a failed fallback.
            if (!System.IO.File.Exists(tenantConfigurationCachePath))
            {
                throw new Exception($"Tenant configuration cache file not found at: {tenantConfigurationCachePath}");
            }

            for (var attempt = 1; attempt <= MaxFileRetries; attempt++)
            {
                try
                {
                    // FileShare.ReadWrite lets the read open the file even while another handle
                    // has it open for writing.
                    using var fileStream = new FileStream(tenantConfigurationCachePath,
                        FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var fileReader = new StreamReader(fileStream);
                    var output = fileReader.ReadToEnd();
                    return JsonConvert.DeserializeObject<Tenant[]>(output);
                }
                catch (IOException) when (attempt < MaxFileRetries)
                {
                    Thread.Sleep(RetryDelayMs * attempt);
                }
            }
            using var fallbackStream = new FileStream(tenantConfigurationCachePath,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var fallbackReader = new StreamReader(fallbackStream);
            return JsonConvert.DeserializeObject<Tenant[]>(fallbackReader.ReadToEnd());
        }

        /// <summary>
        /// CreateClient
        /// </summary>
        /// <param name="httpClientFactory"></param>
        /// <param name="accessKey"></param>
        /// <returns></returns>
        private static HttpClient CreateClient(IHttpClientFactory httpClientFactory, string accessKey)
        {
            // ReSharper disable once UseAwaitUsing
            var client = httpClientFactory.CreateClient();
            // Raises the response buffer limit to its maximum so a large tenant list is not
            // rejected for size.
            client.MaxResponseContentBufferSize = Int32.MaxValue;
            // The service reads the access key from a request header named "accessKey" on every
            // request made by this client.
            client.DefaultRequestHeaders.Add("accessKey", accessKey);
            return client;
        }


    }
}
