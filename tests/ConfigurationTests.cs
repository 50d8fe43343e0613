/*
 * Exercises startup configuration in three areas: appsettings files layered by environment, the
 * central configuration plane fetched over HTTP with ETags and a last-known-good file, and secret
 * references resolved from a vault. Each test builds a WebApplicationBuilder in one of two ways,
 * from an in-memory dictionary or from a temporary content root holding JSON files the test
 * writes. It then runs one extension method on that builder and asserts the resulting keys, the
 * thrown messages or the logged entries. ConfigurationService answers requests on a loopback
 * server, and RecordingErrorLogger keeps what was logged.
 */
using Microsoft.Extensions.Configuration;
using TELTATRO.Configuration.Core;
using TELTATRO.ServiceInfrastructure.Configuration;
using TELTATRO.ServiceInfrastructure.StartupExtensions.Common;

namespace TELTATRO.ServiceInfrastructure.Tests;

public class ConfigurationTests
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test starts with an empty
    /// recorder.
    /// </summary>
    private readonly RecordingErrorLogger _logger = new();

    /// <summary>
    /// The dictionary is added after the default sources, so its keys override anything those
    /// sources loaded.
    /// </summary>
    private static WebApplicationBuilder Builder(Dictionary<string, string?> settings)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Configuration.AddInMemoryCollection(settings);
        return builder;
    }

    /// <summary>
    /// The content root is a temp folder, so the JSON files a test writes are the ones found. The
    /// environment name selects the appsettings.{Environment}.json file.
    /// </summary>
    private static WebApplicationBuilder BuilderAt(string contentRoot, string environmentName) =>
        WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = contentRoot, EnvironmentName = environmentName });

    [Fact]
    public void SetupConfigurationFiles_layers_the_json_files_sets_ConfigBasePath_and_prints_the_build_date()
    {
        string root = TempFolder.Create();
        // Each later file sets fewer keys. A can only come from the base file, B from the
        // environment file and C from the user file, so the assertion proves the order base,
        // environment, user, with the last file winning.
        File.WriteAllText(Path.Combine(root, "appsettings.json"), """{ "A": "base", "B": "base", "C": "base" }""");
        File.WriteAllText(Path.Combine(root, "appsettings.Staging.json"), """{ "B": "environment", "C": "environment" }""");
        File.WriteAllText(Path.Combine(root, "appsettings.user.json"), """{ "C": "user" }""");
        var builder = BuilderAt(root, "Staging");
        // Console output is captured to check the build-date line. The original writer is restored
        // in finally, so a failing setup does not leave Console redirected.
        StringWriter output = new();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            // On WebApplicationBuilder.Host this callback is applied at once, so the assertions
            // can read the result without building the app.
            builder.Host.ConfigureAppConfiguration(ApplicationConfigurationSetup.SetupConfigurationFiles("tsi-tests-not-mounted"));
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Equal(["base", "environment", "user"], new[] { "A", "B", "C" }.Select(k => builder.Configuration[k]));
        Assert.Equal(root, builder.Configuration["ConfigBasePath"]);
        // ConfigBasePath is expected both as a configuration key and as a process environment
        // variable.
        Assert.Equal(root, Environment.GetEnvironmentVariable("ConfigBasePath"));
        Assert.Contains("BUILD DATE: ", output.ToString());
    }

    [Fact]
    public void SetupConfigurationFiles_throws_on_a_missing_environment_file_and_loads_no_json_in_test()
    {
        string root = TempFolder.Create();
        File.WriteAllText(Path.Combine(root, "appsettings.json"), """{ "A": "base" }""");

        // Staging with only appsettings.json present must throw, and the message must name the
        // missing environment file.
        var missing = Assert.Throws<InvalidOperationException>(() =>
            BuilderAt(root, "Staging").Host.ConfigureAppConfiguration(ApplicationConfigurationSetup.SetupConfigurationFiles("tsi-tests-not-mounted")));
        Assert.Contains("appsettings.Staging.json", missing.Message);

        // The test environment over an empty folder does not throw, even though no appsettings
        // file exists, and ConfigBasePath is still the content root.
        string empty = TempFolder.Create();
        var test = BuilderAt(empty, "test");
        test.Host.ConfigureAppConfiguration(ApplicationConfigurationSetup.SetupConfigurationFiles("tsi-tests-not-mounted"));
        Assert.Equal(empty, test.Configuration["ConfigBasePath"]);
    }

    /// <summary>
    /// The configuration service: serves one document with an ETag, 304 for the held ETag, 503 when down.
    /// </summary>
    private sealed class ConfigurationService
    {
        /// <summary>
        /// The ETag carries its quotes, so If-None-Match matches only when the client echoes this
        /// exact string back.
        /// </summary>
        public string ETag = "\"v1\"";
        public string Greeting = "served";
        /// <summary>
        /// When set, every request gets 503 before any path or ETag check, so the client sees the
        /// service as unavailable rather than unchanged.
        /// </summary>
        public bool Down;

        public Task Handle(HttpContext context)
        {
            if (Down)
            {
                context.Response.StatusCode = 503;
                return Task.CompletedTask;
            }
            // Only the path built from app code svc and environment Staging, as set in
            // PlaneSettings, is served. Any other path gets 404, so a wrongly composed URL fails
            // the test instead of reading data.
            if (context.Request.Path != "/configuration/_platform/svc/Staging")
            {
                context.Response.StatusCode = 404;
                return Task.CompletedTask;
            }
            // A client holding the current ETag gets 304 with no body. Changing ETag makes the
            // next poll receive the new document.
            if (context.Request.Headers.IfNoneMatch == ETag)
            {
                context.Response.StatusCode = 304;
                return Task.CompletedTask;
            }
            context.Response.Headers.ETag = ETag;
            // The body carries a Settings map, and its Greeting key is expected to override the
            // appsettings Greeting.
            return context.Response.WriteAsJsonAsync(new { Settings = new Dictionary<string, string> { ["Greeting"] = Greeting } });
        }
    }

    /// <summary>
    /// These settings turn the plane on. Plain HTTP is allowed because the loopback server has no
    /// TLS, and the one-second poll lets the change test finish quickly.
    /// </summary>
    private static Dictionary<string, string?> PlaneSettings(string url, string cacheFilePath) => new()
    {
        ["Greeting"] = "appsettings",
        ["B3Configuration:ConfigurationAPIBaseURL"] = url,
        ["B3Configuration:AllowInsecureTransport"] = "true",
        ["B3Configuration:AppCode"] = "svc",
        ["B3Configuration:EnvironmentName"] = "Staging",
        ["B3Configuration:PollIntervalSeconds"] = "1",
        ["B3Configuration:CacheFilePath"] = cacheFilePath
    };

    [Fact]
    public async Task The_configuration_plane_overrides_appsettings_picks_up_changes_and_serves_the_last_good_copy_when_down()
    {
        ConfigurationService service = new();
        await using var server = await LoopbackServer.Start(service.Handle);
        // The cache file sits in a subfolder that does not exist yet, so a successful write also
        // shows its directory is created.
        string cacheFile = Path.Combine(TempFolder.Create(), "plane", "last-known-good.json");
        var builder = Builder(PlaneSettings(server.Url, cacheFile));

        // The first fetch happens inside this call, because the served value is readable right
        // after it with no wait, and that fetch writes the cache file.
        builder.AddB3ConfigurationPlane(_logger);
        Assert.Equal("served", builder.Configuration["Greeting"]);
        Assert.True(File.Exists(cacheFile));

        service.Greeting = "changed";
        service.ETag = "\"v2\"";
        // Polls up to 50 times at 100 ms, about five seconds, for the background refresh to pick
        // up the new ETag. The assertion below fails if it never does.
        for (int i = 0; i < 50 && builder.Configuration["Greeting"] != "changed"; i++)
        {
            await Task.Delay(100);
        }
        Assert.Equal("changed", builder.Configuration["Greeting"]);

        // With the service down, a fresh builder over the same cache file must start from the last
        // good copy, which already holds the changed value.
        service.Down = true;
        var restarted = Builder(PlaneSettings(server.Url, cacheFile));
        restarted.AddB3ConfigurationPlane(_logger);
        Assert.Equal("changed", restarted.Configuration["Greeting"]);

        // A down service plus a cache file that was never written leaves nothing to start from, so
        // setup must throw.
        var noCopy = Builder(PlaneSettings(server.Url, Path.Combine(TempFolder.Create(), "none.json")));
        Assert.Throws<InvalidOperationException>(() => noCopy.AddB3ConfigurationPlane(_logger));
    }

    [Fact]
    public void The_configuration_plane_is_off_without_a_base_URL_and_refuses_http_unless_insecure_transport_is_allowed()
    {
        // Without a base URL the plane must add no source, which the unchanged source count
        // proves, and must log that it is disabled.
        var off = Builder(new() { ["Greeting"] = "appsettings" });
        int sources = off.Configuration.Sources.Count;
        off.AddB3ConfigurationPlane(_logger);
        Assert.Equal(sources, off.Configuration.Sources.Count);
        Assert.True(_logger.Contains("central config plane disabled"));

        // The URL is plain HTTP and the allow flag is removed, so setup must refuse on the
        // transport check.
        var settings = PlaneSettings("http://localhost:9/", "unused.json");
        settings.Remove("B3Configuration:AllowInsecureTransport");
        var insecure = Assert.Throws<InvalidOperationException>(() => Builder(settings).AddB3ConfigurationPlane(_logger));
        Assert.Contains("AllowInsecureTransport is not true", insecure.Message);
    }

    /// <summary>
    /// Returns the same result on every call and ignores the ETag, so a test fixes what the inner
    /// fetcher reports.
    /// </summary>
    private sealed class FixedFetcher(ConfigurationFetchResult result) : IConfigurationFetcher
    {
        public Task<ConfigurationFetchResult> Fetch(string? currentETag, CancellationToken cancellationToken) => Task.FromResult(result);
    }

    [Fact]
    public async Task The_last_known_good_copy_is_served_only_while_no_ETag_is_held()
    {
        string cacheFile = Path.Combine(TempFolder.Create(), "last-known-good.json");
        AppEnvironmentConfiguration configuration = new() { ETag = "\"v1\"", Settings = new() { ["Greeting"] = "kept" } };
        // This wrapper's inner fetcher reports Changed, so the fetch writes the configuration to
        // the cache file, which the next fetcher reads.
        await new LastKnownGoodConfigurationFetcher(new FixedFetcher(ConfigurationFetchResult.Changed(configuration)), cacheFile, _logger)
            .Fetch(null, CancellationToken.None);
        LastKnownGoodConfigurationFetcher down = new(new FixedFetcher(ConfigurationFetchResult.Unavailable()), cacheFile, _logger);

        // With no ETag held, as at startup, the wrapper turns the inner Unavailable into Changed
        // carrying the cached settings.
        var atStartup = await down.Fetch(null, CancellationToken.None);
        Assert.Equal(ConfigurationFetchStatus.Changed, atStartup.Status);
        Assert.Equal("kept", atStartup.Configuration!.Settings["Greeting"]);
        // Once an ETag is held the caller already has a configuration, so Unavailable passes
        // through instead of the cache being replayed.
        Assert.Equal(ConfigurationFetchStatus.Unavailable, (await down.Fetch("\"v1\"", CancellationToken.None)).Status);
    }

    /// <summary>
    /// Writes a secrets file that maps the reference kv/db to a value, and returns settings that
    /// enable the vault over that file. A key ending in $secretRef names the secret whose value
    /// belongs under the key without that suffix. The extra pairs are applied last, so a test can
    /// override a key or add another reference.
    /// </summary>
    private static Dictionary<string, string?> VaultSettings(params (string Key, string? Value)[] extra)
    {
        string secretsFile = Path.Combine(TempFolder.Create(), "secrets.json");
        File.WriteAllText(secretsFile, """{ "kv/db": "s3cret" }""");
        Dictionary<string, string?> settings = new()
        {
            ["Vault:IsEnabled"] = "true",
            ["Vault:SecretsFilePath"] = secretsFile,
            ["Db:Password:$secretRef"] = "kv/db",
            ["Empty:$secretRef"] = ""
        };
        foreach (var (key, value) in extra)
        {
            settings[key] = value;
        }
        return settings;
    }

    [Fact]
    public async Task AddB3Secrets_puts_each_referenced_secret_under_its_base_key()
    {
        var builder = Builder(VaultSettings());

        await builder.AddB3Secrets(_logger);

        Assert.Equal("s3cret", builder.Configuration["Db:Password"]);
        Assert.Null(builder.Configuration["Empty"]);
        // AuthMethod is not in the settings, so AppRole is expected to be filled in by the setup.
        Assert.Equal("AppRole", builder.Configuration["Vault:AuthMethod"]);
    }

    [Fact]
    public async Task AddB3Secrets_skips_when_the_vault_is_off_or_absent_and_aborts_on_a_missing_secret()
    {
        // IsEnabled is False while an unresolvable reference is present. This shows a disabled
        // vault resolves nothing and does not throw on the missing secret.
        var disabled = Builder(VaultSettings(("Vault:IsEnabled", "False"), ("Missing:$secretRef", "kv/missing")));
        await disabled.AddB3Secrets(_logger);
        Assert.Null(disabled.Configuration["Db:Password"]);

        // With no Vault section at all, the setup is expected to log and skip, even though a
        // reference is present.
        var absent = Builder(new() { ["Db:Password:$secretRef"] = "kv/db" });
        await absent.AddB3Secrets(_logger);
        Assert.True(_logger.Contains("no Vault section in configuration"));

        // With the vault enabled, a reference absent from the secrets file aborts startup, and the
        // message names that reference.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Builder(VaultSettings(("Missing:$secretRef", "kv/missing"))).AddB3Secrets(_logger));
        Assert.Contains("required secret 'kv/missing'", missing.Message);
    }
}
