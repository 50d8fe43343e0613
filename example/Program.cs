/*
 * Boots a minimal-API service: configuration files, the B3 configuration plane and secrets are
 * layered in, shared dependencies and auth are set up, tenancy is loaded and per-tenant
 * subscribers registered, then endpoints are mapped. Every step reports through one console
 * logger.
 */
using System.Security.Claims;
using TELTATRO.Common.Logging;
using TELTATRO.Common.SessionState;
using TELTATRO.Common.Tenancy;
using TELTATRO.ServiceInfrastructure.Logging;
using TELTATRO.ServiceInfrastructure.Security;
using TELTATRO.ServiceInfrastructure.SessionState;
using TELTATRO.ServiceInfrastructure.StartupExtensions.Common;
using TELTATRO.ServiceInfrastructure.Tenancy;

IErrorLogger errorLogger = new ConsoleErrorLogger();
var builder = WebApplication.CreateBuilder(args);

builder.Host.ConfigureAppConfiguration(ApplicationConfigurationSetup.SetupConfigurationFiles("example"));
builder.AddB3ConfigurationPlane(errorLogger);
await builder.AddB3Secrets(errorLogger);
builder.SetupCommonApplicationDependencies(errorLogger);
builder.SetupCommonApplicationFeatures("Example service", "v1");
builder.SetupCommonApplicationAuth(errorLogger);

// The callback below captures this variable before it is assigned, and the callback's ! means
// SetupTenancy must not invoke it before the assignment that follows.
TenantSubscriptionRegistrar? registrar = null;
ITenantCatalog catalog = await builder.SetupTenancy(
    errorLogger,
    new TenancyResilienceOptions
    {
        CacheStrategy = TenancyCacheStrategy.FileSystem,
        CacheFilePath = Path.Combine(builder.Environment.ContentRootPath, "cache", "tenancy.json"),
        StartupRetryTimeout = TimeSpan.FromSeconds(10),
        StartupRetryInterval = TimeSpan.FromSeconds(2)
    },
    (services, tenantCatalog) => registrar!.EnsureRegistered(tenantCatalog.AllTenants.Keys));
registrar = new TenantSubscriptionRegistrar(
    catalog,
    code => errorLogger.AddToSystemLog($"Subscribers registered for tenant '{code}'."),
    errorLogger);
// Covers the tenants known now; the callback above repeats this with the catalog's keys whenever
// tenancy setup invokes it.
await registrar.EnsureRegistered(catalog.AllTenants.Keys);
builder.Services.AddScoped<IUserSessionState, UserSessionState>();

var app = builder.Build();
app.UseExceptionHandler();
app.UseForwardedHeaders();
// Authentication must come before authorization so the endpoint policies below see the caller's
// identity.
app.UseAuthentication();
app.UseAuthorization();
app.MapScalarOpenApiDocs();

app.MapGet("/tenants", (ITenantCatalog tenants, ClaimsPrincipal user) =>
    new { Tenants = tenants.AllTenants.Keys, APIKeyName = user.GetAPIKeyName() })
    .RequireAuthorization();
app.MapGet("/tenants/{code}", async (string code, ITenantCatalog tenants) =>
{
    // Awaited first so the catalog can be refreshed for this code; a code that is still unknown
    // afterwards gives 404.
    await registrar.ReloadAndEnsure(code);
    return await tenants.GetTenantByCode(code) is { } tenant ? Results.Ok(tenant) : Results.NotFound();
}).RequireAuthorization();
app.MapGet("/api-key-only", (ClaimsPrincipal user) => new { user.Identity!.Name, APIKeyName = user.GetAPIKeyName() })
    .RequireAuthorization(APIKeyAuthenticationSetup.APIKeyPolicyName);
// Per the tests, this policy accepts a token whose scope or role claim holds reports.read.
app.MapGet("/reports", (ClaimsPrincipal user) => new { User = user.GetCurrentUserID() })
    .RequireAuthorization("reports.read");
app.MapPost("/session/tenant/{code}", async (string code, IUserSessionState session) =>
{
    await session.SetActiveTenant(code);
    return Results.NoContent();
}).RequireAuthorization();
app.MapGet("/session/tenant", async (IUserSessionState session) => new { TenantCode = await session.GetActiveTenantCode() })
    .RequireAuthorization();
app.MapGet("/configuration", (string key, IConfiguration configuration) => new { Key = key, Value = configuration[key] })
    .RequireAuthorization(APIKeyAuthenticationSetup.APIKeyPolicyName);

// When the subscriber task is registered, it is awaited so its startup finishes before requests
// are served.
if (app.Services.GetService<Task<TenancyChangesSubscriber>>() is { } tenancyChangesSubscriber)
{
    await tenancyChangesSubscriber;
}

app.Run();
