/*
 * Integration tests that start in-memory test-server apps with the common auth setup and probe
 * them with X-API-KEY headers and HMAC-signed bearer tokens. Start builds each app from in-memory
 * settings, lets a test replace the auth setup, maps endpoints guarded by the default, API-key and
 * reports.read policies, and starts the app; Get and Status send one request with an optional key
 * and token. The facts cover token and key acceptance, scope and role checks, named keys, key-only
 * and disabled-authorization modes, setup failures, CORS and data protection, the placeholder
 * bearer scheme, the MVC filter and outgoing key headers.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using TELTATRO.ServiceInfrastructure.Security;
using TELTATRO.ServiceInfrastructure.StartupExtensions.Common;

namespace TELTATRO.ServiceInfrastructure.Tests;

public class FilterProbeController : ControllerBase
{
    [HttpGet("/mvc")]
    public string Get() => "ok";
}

public class AuthTests : WebApplicationTests
{
    /// <summary>
    /// HmacSha256 signing in IdentityModel rejects keys shorter than 256 bits, so this text must
    /// stay at least 32 UTF-8 bytes.
    /// </summary>
    private const string SigningKey = "test-symmetric-signing-key-of-32-bytes-or-more";
    private const string LegacyKey = "legacy-key";
    private const string NamedKey = "named-key";
    private static readonly SymmetricSecurityKey SecurityKey = new(Encoding.UTF8.GetBytes(SigningKey));
    private readonly RecordingErrorLogger _logger = new();

    private sealed record KeyConfig(string APIKey, bool DisableAuthorizationRequirement) : IAPIKeyConfig;

    /// <summary>
    /// Holds a legacy AppSettings key, a named key called reporting, a named key with a whitespace
    /// name that the tests expect to be refused, a token authority, and the signing key that tokens
    /// are checked against.
    /// </summary>
    private static Dictionary<string, string?> BearerSettings() => new()
    {
        ["AppSettings:APIKey"] = LegacyKey,
        ["NamedAPIKeys:0:Name"] = "reporting",
        ["NamedAPIKeys:0:Key"] = NamedKey,
        ["NamedAPIKeys:1:Name"] = " ",
        ["NamedAPIKeys:1:Key"] = "blank-name-key",
        ["BasicAuthConfiguration:Authority"] = "https://localhost:9/",
        ["BearerTokenValidationParametersConfiguration:IssuerSymmetricSigningKey"] = SigningKey
    };

    /// <summary>
    /// Every token carries sub user-42, which GetCurrentUserID returns in the scope test. Each
    /// token expires in five minutes and sets no issuer or audience.
    /// </summary>
    private static string Token(params Claim[] claims) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Subject = new ClaimsIdentity([new Claim("sub", "user-42"), .. claims]),
        Expires = DateTime.UtcNow.AddMinutes(5),
        SigningCredentials = new SigningCredentials(SecurityKey, SecurityAlgorithms.HmacSha256)
    });

    /// <summary>
    /// Returns an unbuilt builder, so setup tests can call SetupCommonApplicationAuth on it and
    /// catch the throw.
    /// </summary>
    private static WebApplicationBuilder Builder(Dictionary<string, string?> settings)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(settings);
        return builder;
    }

    /// <summary>
    /// Dependencies are set up before auth, and authentication middleware precedes authorization;
    /// the app must be started before GetTestClient can send requests.
    /// </summary>
    private async Task<WebApplication> Start(Dictionary<string, string?> settings, Action<WebApplicationBuilder>? setupAuth = null, bool withControllers = false)
    {
        var builder = Builder(settings);
        builder.SetupCommonApplicationDependencies(_logger);
        (setupAuth ?? (b => b.SetupCommonApplicationAuth(_logger)))(builder);
        if (withControllers)
        {
            builder.Services.AddControllers(o => o.Filters.AddAPIKeyAuthorizationFilter()).AddApplicationPart(typeof(AuthTests).Assembly);
        }
        var app = Track(builder.Build());
        app.UseAuthentication();
        app.UseAuthorization();
        // Answers with the key name, else the identity name, else unnamed, so the body shows which
        // identity passed.
        app.MapGet("/default", (ClaimsPrincipal user) => user.GetAPIKeyName() ?? user.Identity!.Name ?? "unnamed").RequireAuthorization();
        app.MapGet("/apikey", () => "ok").RequireAuthorization(APIKeyAuthenticationSetup.APIKeyPolicyName);
        app.MapGet("/scope", (ClaimsPrincipal user) => user.GetCurrentUserID()).RequireAuthorization("reports.read");
        if (withControllers)
        {
            app.MapControllers();
        }
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// A null key or token adds no header at all, while an empty key still sends an empty X-API-KEY
    /// value.
    /// </summary>
    private static async Task<(HttpStatusCode, string)> Get(WebApplication app, string path, string? apiKey = null, string? token = null)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, path);
        if (apiKey != null)
        {
            request.Headers.TryAddWithoutValidation("X-API-KEY", apiKey);
        }
        if (token != null)
        {
            request.Headers.Authorization = new("Bearer", token);
        }
        using var response = await app.GetTestClient().SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    private static async Task<HttpStatusCode> Status(WebApplication app, string path, string? apiKey = null, string? token = null) =>
        (await Get(app, path, apiKey, token)).Item1;

    [Fact]
    public async Task Bearer_and_API_key_auth_takes_a_signed_token_or_a_key_and_checks_scopes_roles_and_the_key_policy()
    {
        var app = await Start(BearerSettings());

        // The scope claim is a space-separated list, so openid reports.read satisfies the policy.
        Assert.Equal((HttpStatusCode.OK, "user-42"), await Get(app, "/scope", token: Token(new Claim("scope", "openid reports.read"))));
        Assert.Equal(HttpStatusCode.OK, await Status(app, "/scope", token: Token(new Claim("role", "reports.read"))));
        // A valid token lacking the scope is authenticated but refused, which gives 403 rather
        // than 401.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(app, "/scope", token: Token(new Claim("scope", "reports"))));
        Assert.Equal(HttpStatusCode.OK, await Status(app, "/default", token: Token()));
        // Appending a character breaks the signature, so the request is unauthenticated.
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(app, "/default", token: Token() + "x"));
        // A good token does not satisfy the API-key policy, and the answer is 401, not 403.
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(app, "/apikey", token: Token()));
        Assert.Equal(HttpStatusCode.OK, await Status(app, "/apikey", apiKey: LegacyKey));
    }

    [Fact]
    public async Task Bearer_token_validation_parameters_given_by_the_caller_are_used_over_the_settings()
    {
        var settings = BearerSettings();
        // The settings now hold a different signing key, so the token validates only if the
        // caller's parameters, built on SecurityKey, take precedence.
        settings["BearerTokenValidationParametersConfiguration:IssuerSymmetricSigningKey"] = "another-signing-key-of-32-bytes-or-more";
        var app = await Start(settings, b => b.SetupCommonApplicationAuth(_logger, new BearerTokenValidationParameters { ValidateIssuer = false, IssuerSigningKey = SecurityKey }));

        Assert.Equal(HttpStatusCode.OK, await Status(app, "/default", token: Token()));
    }

    [Fact]
    public async Task The_API_key_handler_names_a_named_key_not_the_legacy_one_and_ignores_wrong_empty_missing_and_blank_named_keys()
    {
        var app = await Start(BearerSettings());

        // The legacy key authenticates as API_USER with no key name, while the named key reports
        // its name through GetAPIKeyName.
        Assert.Equal((HttpStatusCode.OK, "API_USER"), await Get(app, "/default", apiKey: LegacyKey));
        Assert.Equal((HttpStatusCode.OK, "reporting"), await Get(app, "/default", apiKey: NamedKey));
        // A wrong key, an empty one, a key whose name is blank, and no header at all each end in
        // 401.
        foreach (string? key in new[] { "wrong", "", "blank-name-key", null })
        {
            Assert.Equal(HttpStatusCode.Unauthorized, await Status(app, "/default", apiKey: key));
        }
    }

    [Fact]
    public async Task API_key_only_auth_takes_the_key_and_not_a_token()
    {
        var app = await Start(new() { ["AppSettings:APIKey"] = LegacyKey, ["AppSettings:AuthenticationType"] = "APIKey" });

        Assert.Equal(HttpStatusCode.OK, await Status(app, "/default", apiKey: LegacyKey));
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(app, "/default", token: Token()));
    }

    [Fact]
    public async Task DisableAuthorizationRequirement_lets_every_request_pass_as_AnonymousUser()
    {
        var app = await Start(new() { ["AppSettings:DisableAuthorizationRequirement"] = "true", ["AppSettings:AuthenticationType"] = "APIKey" });

        // No key and no credentials are sent, yet the default policy passes with the name
        // AnonymousUser.
        Assert.Equal((HttpStatusCode.OK, "AnonymousUser"), await Get(app, "/default"));
    }

    [Fact]
    public void SetupCommonApplicationAuth_throws_without_an_auth_section_or_API_key_type_and_without_AppSettings()
    {
        // AppSettings names no authentication type and there is no auth section, so setup throws
        // before anything is built.
        var noAuth = Assert.Throws<InvalidOperationException>(() => Builder(new() { ["AppSettings:APIKey"] = LegacyKey }).SetupCommonApplicationAuth(_logger));
        Assert.Contains("AuthConfiguration or BasicAuthConfiguration is not set", noAuth.Message);

        var noAppSettings = Assert.Throws<InvalidOperationException>(() => Builder(new()).SetupCommonApplicationAuth(_logger));
        Assert.Contains("Required 'AppSettings' section was not found", noAppSettings.Message);
    }

    [Fact]
    public async Task SetupCommonApplicationAuth_registers_the_open_CORS_policy_and_keeps_data_protection_keys_under_ConfigBasePath()
    {
        string configBasePath = TempFolder.Create();
        var settings = BearerSettings();
        settings["ConfigBasePath"] = configBasePath;
        var app = await Start(settings);

        Assert.NotNull(app.Services.GetRequiredService<IOptions<CorsOptions>>().Value.GetPolicy("OpenCorsPolicy"));
        // Protecting a value makes the provider create a key, which must then appear as a
        // key-*.xml file in ConfigBasePath.
        app.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Protect("secret");
        Assert.NotEmpty(Directory.GetFiles(configBasePath, "key-*.xml"));
    }

    [Fact]
    public async Task AddAPIKeyAuthentication_alone_adds_a_placeholder_Bearer_that_a_real_one_replaces_and_a_wrong_key_leaves_to_it()
    {
        // Only the key scheme and a placeholder Bearer exist, so a signed token is refused while
        // the key works.
        var placeholder = await Start(new(), b => b.Services.AddAPIKeyAuthentication(new KeyConfig(LegacyKey, false)));
        Assert.Equal(HttpStatusCode.OK, await Status(placeholder, "/default", apiKey: LegacyKey));
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(placeholder, "/default", token: Token()));

        var withJwt = await Start(new(), b =>
        {
            // A real JwtBearer registered first is kept when AddAPIKeyAuthentication runs
            // afterwards.
            b.Services.AddAuthentication().AddJwtBearer(o => o.TokenValidationParameters = new()
            {
                ValidateAudience = false,
                ValidateIssuer = false,
                IssuerSigningKey = SecurityKey
            });
            b.Services.AddAPIKeyAuthentication(new KeyConfig(LegacyKey, false));
        });
        // The wrong key does not fail the request, because authentication falls through to the
        // valid token.
        Assert.Equal(HttpStatusCode.OK, await Status(withJwt, "/default", apiKey: "wrong", token: Token()));
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(withJwt, "/apikey", token: Token()));
    }

    [Fact]
    public async Task DisableAuthorizationRequirement_turns_the_named_policies_into_bypass_policies()
    {
        var apiKeyOnly = await Start(new(), b => b.Services.AddAPIKeyAuthentication(new KeyConfig(LegacyKey, true)));
        // With the bypass flag set, the API-key policy passes a request carrying no credentials.
        Assert.Equal(HttpStatusCode.OK, await Status(apiKeyOnly, "/apikey"));

        var settings = BearerSettings();
        // AuthenticationType None has the same effect under the common setup, even with bearer
        // settings present.
        settings["AppSettings:AuthenticationType"] = "None";
        var bearer = await Start(settings);
        Assert.Equal(HttpStatusCode.OK, await Status(bearer, "/apikey"));
    }

    [Fact]
    public async Task AddAPIKeyAuthorizationFilter_lets_only_an_API_key_reach_a_controller()
    {
        var app = await Start(BearerSettings(), withControllers: true);

        Assert.Equal(HttpStatusCode.OK, await Status(app, "/mvc", apiKey: LegacyKey));
        // The MVC filter turns away a token-only caller with 401 although the token is valid.
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(app, "/mvc", token: Token()));
    }

    [Fact]
    public async Task AddAPIKeyHeader_sends_the_key_once_from_a_client_builder_and_from_an_HttpClient()
    {
        // The server echoes every X-API-KEY value joined by a bar, so a doubled header would show
        // as two values.
        await using var server = await LoopbackServer.Start(context =>
            context.Response.WriteAsync(string.Join("|", context.Request.Headers["X-API-KEY"].ToArray())));
        ServiceCollection services = new();
        services.AddHttpClient("downstream").AddAPIKeyHeader("builder-key");
        using var provider = services.BuildServiceProvider();
        HttpClient fromFactory = provider.GetRequiredService<IHttpClientFactory>().CreateClient("downstream");
        // A stale default header is added after creation; the echo shows only builder-key, so the
        // builder's key replaces it on each request.
        fromFactory.DefaultRequestHeaders.Add("X-API-KEY", "stale");
        Assert.Equal("builder-key", await fromFactory.GetStringAsync(server.Url));

        using HttpClient client = new();
        // A second call replaces the first key and a null call leaves it unchanged, so only
        // client-key is sent.
        client.AddAPIKeyHeader("first");
        client.AddAPIKeyHeader("client-key");
        client.AddAPIKeyHeader(null);
        Assert.Equal("client-key", await client.GetStringAsync(server.Url));
    }
}
