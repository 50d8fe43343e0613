/*
 * Covers tenancy startup. Tenants come from an HTTP tenancy service filtered by area and from
 * configuration, and go into a catalog registered in DI. Also covered are the optional file cache
 * with startup retries, and catalog reloads triggered by an unknown tenant code or by a change
 * message written into a folder-based bus. The last part is the registrar, which calls back once
 * for each new tenant code. TenancyService runs on a loopback server and counts requests, so a
 * test can tell whether a reload reached it.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using TELTATRO.Common.Tenancy;
using TELTATRO.ServiceInfrastructure.StartupExtensions.Common;
using TELTATRO.ServiceInfrastructure.Tenancy;

namespace TELTATRO.ServiceInfrastructure.Tests;

/// <summary>
/// One class, so its tests run one after another: the loader's reload cooldown is process-wide.
/// </summary>
public class TenancyTests
{
    /// <summary>
    /// The value is sent as the accessKey header. The service answers 503 to any other value, so a
    /// wrong key looks the same as a down service.
    /// </summary>
    private const string AccessKey = "tenancy-access-key";
    private readonly RecordingErrorLogger _logger = new();

    /// <summary>
    /// The tenancy service: answers its tenant list to a request with the access key, 503 when down.
    /// </summary>
    private sealed class TenancyService : IAsyncDisposable
    {
        /// <summary>
        /// The list is mutable so a test can add a tenant before triggering a reload.
        /// </summary>
        public List<object> Tenants { get; } = [Tenant("acme", "sales"), Tenant("globex", "billing")];
        /// <summary>
        /// Incremented with Interlocked because requests may be handled on several threads. Tests
        /// compare the count before and after an action to see whether a request was made.
        /// </summary>
        public int Requests;
        public bool Down;
        /// <summary>
        /// Set by Start right after construction, so Url and DisposeAsync only work on an instance
        /// Start returned.
        /// </summary>
        private LoopbackServer _server = null!;

        public string Url => _server.Url + "tenants";

        public static async Task<TenancyService> Start()
        {
            TenancyService service = new();
            service._server = await LoopbackServer.Start(context =>
            {
                Interlocked.Increment(ref service.Requests);
                if (service.Down || context.Request.Headers["accessKey"] != AccessKey)
                {
                    context.Response.StatusCode = 503;
                    return Task.CompletedTask;
                }
                return context.Response.WriteAsync(JsonConvert.SerializeObject(service.Tenants));
            });
            return service;
        }

        public ValueTask DisposeAsync() => _server.DisposeAsync();
    }

    /// <summary>
    /// Each tenant gets one data store keyed code plus db, with a Name equal to the key.
    /// </summary>
    private static object Tenant(string code, string area) =>
        new { Code = code, Area = area, DataStoreConfigurations = new Dictionary<string, object> { [code + "db"] = new { Name = code + "db" } } };

    /// <summary>
    /// acme is in sales, globex in billing and the client area is sales, so a sales load keeps acme
    /// and drops globex. The configured tenant local has a store Name that differs from its key, to
    /// show that the key replaces it.
    /// </summary>
    private static Dictionary<string, string?> Settings(TenancyService service) => new()
    {
        ["TenancyClientConfiguration:TenantConfigurationQueryUrl"] = service.Url,
        ["TenancyClientConfiguration:TenantConfigurationQueryAccessKey"] = AccessKey,
        ["TenancyClientConfiguration:ApplicationTenantArea"] = "sales",
        ["AppSettings:AllTenants:0:Code"] = "local",
        ["AppSettings:AllTenants:0:DataStoreConfigurations:localdb:Name"] = "replaced by the key"
    };

    private static WebApplicationBuilder Builder(Dictionary<string, string?> settings)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Configuration.AddInMemoryCollection(settings);
        return builder;
    }

    /// <summary>
    /// Codes are sorted, so assertions do not depend on catalog order.
    /// </summary>
    private static string[] Codes(ITenantCatalog catalog) => catalog.AllTenants.Values.Select(t => t.Code).Order().ToArray();

    /// <summary>
    /// The body is written to a .tmp file and then moved to .json, so the .json file appears
    /// complete in one step and is never read half-written.
    /// </summary>
    private static void SendTenancyChange(string busFolder, string name, string tenantCode)
    {
        string folder = Path.Combine(busFolder, "TenancyChanges");
        Directory.CreateDirectory(folder);
        string body = JsonConvert.SerializeObject(new { TenantCode = tenantCode, DateCreated = DateTime.UtcNow, InstanceID = Guid.NewGuid() });
        File.WriteAllText(Path.Combine(folder, name + ".tmp"), body);
        File.Move(Path.Combine(folder, name + ".tmp"), Path.Combine(folder, name + ".json"));
    }

    [Fact]
    public async Task SetupTenancy_loads_the_service_tenants_of_the_area_and_the_configured_ones_into_the_registered_catalog()
    {
        await using var service = await TenancyService.Start();
        var builder = Builder(Settings(service));

        // The catalog returned here must be the same instance the app later resolves, which
        // Assert.Same checks.
        ITenantCatalog catalog = await builder.SetupTenancy(_logger);

        Assert.Equal(["acme", "local"], Codes(catalog));
        Assert.Equal("localdb", catalog.AllTenants["local"].DataStoreConfigurations!["localdb"].Name);
        await using var app = builder.Build();
        Assert.Same(catalog, app.Services.GetRequiredService<ITenantCatalog>());
        // No bus connection string is set, so no subscriber task is registered and the skip is
        // logged.
        Assert.Null(app.Services.GetService<Task<TenancyChangesSubscriber>>());
        Assert.True(_logger.Contains("ServiceBusConfiguration.ConnectionString is null or empty"));
    }

    [Fact]
    public async Task SetupTenancy_throws_without_the_client_section_and_on_a_configured_tenant_without_data_stores()
    {
        await using var service = await TenancyService.Start();
        // A builder without a TenancyClientConfiguration section fails at once, and the message
        // names the section.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => WebApplication.CreateBuilder().SetupTenancy(_logger));
        Assert.Contains("'TenancyClientConfiguration' section not found", missing.Message);

        var settings = Settings(service);
        // A second configured tenant with a code but no data stores must fail the whole setup.
        settings["AppSettings:AllTenants:1:Code"] = "broken";
        var malformed = await Assert.ThrowsAsync<InvalidOperationException>(() => Builder(settings).SetupTenancy(_logger));
        Assert.Contains("DataStoreConfigurations element was not found", malformed.Message);
    }

    [Fact]
    public async Task SetupTenancy_with_the_file_cache_writes_it_retries_a_down_service_then_reads_it_and_fails_without_it()
    {
        await using var service = await TenancyService.Start();
        string cacheFile = Path.Combine(TempFolder.Create(), "cache", "tenancy.json");
        // A two-second retry window with 100 ms between attempts lets the down-service phase retry
        // several times and still finish quickly.
        TenancyResilienceOptions options = new()
        {
            CacheStrategy = TenancyCacheStrategy.FileSystem,
            CacheFilePath = cacheFile,
            StartupRetryTimeout = TimeSpan.FromSeconds(2),
            StartupRetryInterval = TimeSpan.FromMilliseconds(100)
        };

        // A healthy first run writes the cache file and creates its cache subfolder.
        await Builder(Settings(service)).SetupTenancy(_logger, options);
        Assert.True(File.Exists(cacheFile));

        service.Down = true;
        int requestsBefore = service.Requests;
        // With the service down, setup keeps retrying, shown by more than one new request, then
        // falls back to the cached tenants.
        ITenantCatalog catalog = await Builder(Settings(service)).SetupTenancy(_logger, options);
        Assert.True(service.Requests - requestsBefore > 1);
        Assert.Contains("acme", catalog.AllTenants.Keys);

        // A down service and no cache leave no source, so setup must throw.
        File.Delete(cacheFile);
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => Builder(Settings(service)).SetupTenancy(_logger, options));
        Assert.Contains("nor from file cache", failed.Message);
    }

    [Fact]
    public async Task An_unknown_code_reloads_the_catalog_once_the_cooldown_has_passed_and_the_registrar_registers_it()
    {
        await using var service = await TenancyService.Start();
        ITenantCatalog catalog = await Builder(Settings(service)).SetupTenancy(_logger);
        service.Tenants.Add(Tenant("hooli", "sales"));
        List<string> registered = [];
        TenantSubscriptionRegistrar registrar = new(catalog, registered.Add, _logger);

        // SetupTenancy has just loaded the catalog, so this first reload is expected to be held
        // back by the cooldown, and nothing is registered.
        await registrar.ReloadAndEnsure("HOOLI");
        Assert.Empty(registered);

        // After waiting out the cooldown, the reload finds hooli. The upper-case request is
        // registered in lower case.
        await Task.Delay(TimeSpan.FromSeconds(10.5));
        await registrar.ReloadAndEnsure("HOOLI");
        Assert.Equal(["hooli"], registered);

        // Right after a reload, a lookup of an unknown code must not reach the service, because
        // the cooldown blocks another reload.
        int requestsBefore = service.Requests;
        Assert.Null(await catalog.GetTenantByCode("nobody"));
        Assert.Equal(requestsBefore, service.Requests);
    }

    [Fact]
    public async Task The_loader_calls_load_from_configuration_and_the_service_and_append_tenants_named_by_their_keys()
    {
        await using var service = await TenancyService.Start();
        // Drives the loader directly on a bare catalog without DI: first configuration, then the
        // service for the billing area, then a manual list.
        TenantConfigurationLoader loader = new(_logger);
        TenantCatalog catalog = new();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(Settings(service)).Build();

        Assert.True(loader.LoadTenantsFromConfiguration(catalog, configuration).WasSuccessful);
        var fromService = await loader.LoadTenantsFromTenancyService(catalog, new TenancyClientConfiguration
        {
            TenantConfigurationQueryUrl = service.Url,
            TenantConfigurationQueryAccessKey = AccessKey,
            ApplicationTenantArea = "billing"
        });
        Assert.True(fromService.WasSuccessful);
        // nostores has no data stores and is expected to be left out here, while the same case in
        // configuration throws.
        loader.LoadTenantsManually(catalog,
        [
            new Tenant { Code = "manual", DataStoreConfigurations = new() { ["manualdb"] = new() }, EventStoreConfigurations = new() { ["manualevents"] = new() } },
            new Tenant { Code = "nostores" }
        ]);

        Assert.Equal(["globex", "local", "manual"], Codes(catalog));
        // Store names are filled from the dictionary keys, since the manual stores were given
        // none.
        Assert.Equal("manualdb", catalog.AllTenants["manual"].DataStoreConfigurations!["manualdb"].Name);
        Assert.Equal("manualevents", catalog.AllTenants["manual"].EventStoreConfigurations!["manualevents"].Name);
    }

    [Fact]
    public async Task A_tenancy_changes_message_reloads_the_catalog_and_runs_the_handler_which_may_throw_until_disposed()
    {
        await using var service = await TenancyService.Start();
        string busFolder = TempFolder.Create();
        var settings = Settings(service);
        // The bus connection string is a folder, and SendTenancyChange writes messages into its
        // TenancyChanges subfolder.
        settings["ServiceBusConfiguration:ConnectionString"] = busFolder;
        int calls = 0;
        TaskCompletionSource<ITenantCatalog> secondCall = new();
        var builder = Builder(settings);
        // The handler throws on its first call to show that the failure is logged and later
        // messages still run. The second call hands the reloaded catalog to secondCall.
        await builder.SetupTenancy(_logger, (services, catalog) =>
        {
            if (Interlocked.Increment(ref calls) == 1)
            {
                throw new InvalidOperationException("handler failed");
            }
            secondCall.TrySetResult(catalog);
            return Task.CompletedTask;
        });
        await using var app = builder.Build();
        // The subscriber is registered as a Task and has to be awaited before use.
        TenancyChangesSubscriber subscriber = await app.Services.GetRequiredService<Task<TenancyChangesSubscriber>>();

        service.Tenants.Add(Tenant("hooli", "sales"));
        // Two messages make the handler run twice: once to throw and once to succeed.
        SendTenancyChange(busFolder, "1", "hooli");
        SendTenancyChange(busFolder, "2", "hooli");

        ITenantCatalog reloaded = await secondCall.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("hooli", reloaded.AllTenants.Keys);
        Assert.True(_logger.Contains("Error while executing AdditionalTenancyChangesHandler"));

        // After disposal, a third message must not run the handler. The 600 ms wait gives a late
        // call time to show up in the count.
        await subscriber.DisposeAsync();
        SendTenancyChange(busFolder, "3", "hooli");
        await Task.Delay(600);
        Assert.Equal(2, calls);
    }

    [Fact]
    public async Task RUN_ENVIRONMENT_test_leaves_the_subscriber_out()
    {
        await using var service = await TenancyService.Start();
        var settings = Settings(service);
        settings["ServiceBusConfiguration:ConnectionString"] = TempFolder.Create();
        var builder = Builder(settings);
        // RUN_ENVIRONMENT is process-wide, so it is cleared in finally and does not reach later
        // tests.
        Environment.SetEnvironmentVariable("RUN_ENVIRONMENT", "test");
        try
        {
            await builder.SetupTenancy(_logger);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RUN_ENVIRONMENT", null);
        }

        await using var app = builder.Build();
        Assert.Null(app.Services.GetService<Task<TenancyChangesSubscriber>>());
        Assert.True(_logger.Contains("Tenancy changes subscriber will not be set up"));
    }

    [Fact]
    public async Task EnsureRegistered_calls_back_once_per_code_in_any_case_and_retries_a_code_whose_callback_threw()
    {
        List<string> registered = [];
        bool fail = true;
        // The registrar works over an empty catalog, and its callback throws for bad while fail is
        // set.
        TenantSubscriptionRegistrar registrar = new(new TenantCatalog(), code =>
        {
            if (code == "bad" && fail)
            {
                throw new InvalidOperationException("registration failed");
            }
            registered.Add(code);
        }, _logger);

        // Codes that differ only in case count once, and the blank code is skipped. bad throws and
        // is not recorded as registered, so it can be tried again later.
        await registrar.EnsureRegistered(["acme", "ACME", "bad", " "]);
        await registrar.EnsureRegistered(["Acme"]);
        Assert.Equal(["acme"], registered);

        fail = false;
        // Once the callback stops throwing, bad registers on the next call.
        await registrar.EnsureRegistered(["bad"]);
        Assert.Equal(["acme", "bad"], registered);
    }
}
