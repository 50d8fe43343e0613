/*
 * Tests the web startup extensions on the in-memory test server. It covers the common dependencies
 * and limits, JSON and forwarded-header features, the OpenAPI document and docs page in each
 * environment, cookie-based user session state, and the AboutMe assembly marker. Each test builds
 * an app with Builder, maps endpoints through Start and sends requests with the test client. Every
 * started app is tracked, so the base class disposes it.
 */
using System.Net;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Options;
using TELTATRO.Common.Logging;
using TELTATRO.Common.SessionState;
using TELTATRO.ServiceInfrastructure.SessionState;
using TELTATRO.ServiceInfrastructure.StartupExtensions.Common;

namespace TELTATRO.ServiceInfrastructure.Tests;

public class WebTests : WebApplicationTests
{
    private readonly RecordingErrorLogger _logger = new();

    private sealed record Probe(string Name, string? Missing);

    /// <summary>
    /// Production is the default, so docs stay hidden unless a test picks another environment.
    /// UseTestServer replaces Kestrel, so no port is opened.
    /// </summary>
    private static WebApplicationBuilder Builder(string environmentName = "Production")
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = environmentName });
        builder.WebHost.UseTestServer();
        return builder;
    }

    /// <summary>
    /// Endpoints are mapped after Build and before StartAsync, because the endpoint set must be in
    /// place when the app starts.
    /// </summary>
    private async Task<WebApplication> Start(WebApplicationBuilder builder, Action<WebApplication> map)
    {
        var app = Track(builder.Build());
        map(app);
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task SetupCommonApplicationDependencies_registers_the_services_problem_details_large_limits_and_cookie_consent()
    {
        var builder = Builder();
        builder.SetupCommonApplicationDependencies(_logger, shouldSupportLargeMaxMessageLimits: true);
        var app = await Start(builder, a =>
        {
            a.UseExceptionHandler();
            a.MapGet("/fail", () => { throw new InvalidOperationException("failed"); });
        });

        Assert.NotNull(app.Services.GetService<IHttpClientFactory>());
        Assert.NotNull(app.Services.GetService<IHttpContextAccessor>());
        Assert.Same(_logger, app.Services.GetService<IErrorLogger>());
        // The unhandled exception is expected to come back as a 500 in problem+json form, which
        // shows problem details were registered for UseExceptionHandler.
        using var response = await app.GetTestClient().GetAsync("/fail");
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("application/problem+json", response.Content.Headers.ContentType!.MediaType);
        // With large limits on, the form multipart limit and the Kestrel request body limit get
        // the same value.
        Assert.Equal(209715200L, app.Services.GetRequiredService<IOptions<FormOptions>>().Value.MultipartBodyLengthLimit);
        Assert.Equal(209715200L, app.Services.GetRequiredService<IOptions<KestrelServerOptions>>().Value.Limits.MaxRequestBodySize);
        // By default consent is needed for every request. Turning it off leaves CheckConsentNeeded
        // null.
        Assert.True(app.Services.GetRequiredService<IOptions<CookiePolicyOptions>>().Value.CheckConsentNeeded!(new DefaultHttpContext()));

        var noConsent = Builder();
        noConsent.SetupCommonApplicationDependencies(_logger, shouldRequireCookieConsent: false);
        Assert.Null(noConsent.Build().Services.GetRequiredService<IOptions<CookiePolicyOptions>>().Value.CheckConsentNeeded);
    }

    [Fact]
    public async Task SetupCommonApplicationFeatures_leaves_out_nulls_titles_the_document_and_honours_forwarded_headers_from_any_proxy()
    {
        var builder = Builder("Development");
        builder.SetupCommonApplicationFeatures("Probe API", "v7");
        var app = await Start(builder, a =>
        {
            a.UseForwardedHeaders();
            a.MapGet("/json", () => new Probe("probe", null));
            a.MapGet("/client", (HttpContext context) => $"{context.Connection.RemoteIpAddress} {context.Request.Scheme}");
            a.MapScalarOpenApiDocs();
        });
        var client = app.GetTestClient();

        // The null Missing property is left out, and property names come out in camel case.
        Assert.Equal("""{"name":"probe"}""", await client.GetStringAsync("/json"));
        string document = await client.GetStringAsync("/openapi/v1.json");
        Assert.Contains("\"title\": \"Probe API\"", document);
        Assert.Contains("\"version\": \"v7\"", document);
        // The connection's own remote address differs from the forwarded one. The echoed address
        // and scheme therefore show the forwarded headers were applied, even though no proxy was
        // listed as known.
        var context = await app.GetTestServer().SendAsync(c =>
        {
            c.Request.Path = "/client";
            c.Connection.RemoteIpAddress = IPAddress.Parse("10.1.2.3");
            c.Request.Headers["X-Forwarded-For"] = "203.0.113.7";
            c.Request.Headers["X-Forwarded-Proto"] = "https";
        });
        Assert.Equal("203.0.113.7 https", await new StreamReader(context.Response.Body).ReadToEndAsync());

        // A blank title or an empty version is rejected.
        Assert.Throws<ArgumentException>(() => Builder().SetupCommonApplicationFeatures(" ", "v1"));
        Assert.Throws<ArgumentException>(() => Builder().SetupCommonApplicationFeatures("Probe API", ""));
    }

    [Fact]
    public async Task MapScalarOpenApiDocs_maps_the_document_and_page_in_Development_kub4d_and_listed_environments_only()
    {
        // Development, a name beginning with kub4d, and Staging from the extra list get 200 for
        // both the document and the page, while Production gets 404.
        foreach (var (environment, expected) in new[]
        {
            ("Development", HttpStatusCode.OK), ("kub4d-team", HttpStatusCode.OK), ("Staging", HttpStatusCode.OK), ("Production", HttpStatusCode.NotFound)
        })
        {
            var builder = Builder(environment);
            builder.SetupCommonApplicationFeatures("Probe API", "v1");
            var app = await Start(builder, a => a.MapScalarOpenApiDocs(showDocsForEnvironmentsInAdditionToDev: ["Staging"]));
            var client = app.GetTestClient();

            Assert.Equal(expected, (await client.GetAsync("/openapi/v1.json")).StatusCode);
            Assert.Equal(expected, (await client.GetAsync("/api-docs/")).StatusCode);
        }
    }

    [Fact]
    public async Task The_docs_page_takes_its_server_prefix_from_the_forwarded_path_headers()
    {
        var builder = Builder("Development");
        builder.SetupCommonApplicationFeatures("Probe API", "v1");
        var client = (await Start(builder, a => a.MapScalarOpenApiDocs())).GetTestClient();

        // Either header sets the server URL in the page. The prefix is used as given, the path
        // header loses its trailing api-docs part, and trailing slashes are trimmed, so both give
        // /orders.
        foreach (var (header, value) in new[] { ("X-Forwarded-Prefix", "/orders/"), ("X-Forwarded-Path", "/orders/api-docs/") })
        {
            using HttpRequestMessage request = new(HttpMethod.Get, "/api-docs/");
            request.Headers.Add(header, value);
            using var response = await client.SendAsync(request);
            Assert.Contains("\"url\":\"http://localhost/orders\"", await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task UserSessionState_keeps_the_active_tenant_data_stores_and_properties_in_cookies()
    {
        var builder = Builder();
        builder.SetupCommonApplicationDependencies(_logger);
        // Registered as scoped, so each request gets its own instance that reads that request's
        // cookies.
        builder.Services.AddScoped<IUserSessionState, UserSessionState>();
        var app = await Start(builder, a =>
        {
            a.MapPost("/set", async (IUserSessionState session) =>
            {
                await session.SetActiveTenant("acme");
                await session.SetActiveDataStore("main");
                await session.SetActiveSecondaryDataStore("archive");
                await session.SetUserPropertyValue("Theme", "dark");
            });
            a.MapGet("/get", async (IUserSessionState session) =>
                $"{await session.GetActiveTenantCode()}|{await session.GetActiveDataStoreName()}|" +
                $"{await session.GetActiveSecondaryDataStoreName()}|{await session.GetUserPropertyValue("Theme")}");
            a.MapPost("/clear", async (IUserSessionState session) =>
            {
                await session.DeactivateSecondaryDataStore();
                await session.DeleteUserProperty("Theme");
            });
        });
        var client = app.GetTestClient();

        using var set = await client.PostAsync("/set", null);
        // Only the name=value part of each Set-Cookie is kept, so the cookies can be sent back as
        // one Cookie header.
        string cookies = string.Join("; ", set.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]));
        Assert.Equal("acme|main|archive|dark", await Send(client, HttpMethod.Get, "/get", cookies));
        // A request carrying only SelectedCatalogName returns its value as the data store name,
        // and the other fields stay empty.
        Assert.Equal("|legacy||", await Send(client, HttpMethod.Get, "/get", "SelectedCatalogName=legacy"));

        using HttpRequestMessage clear = new(HttpMethod.Post, "/clear");
        clear.Headers.Add("Cookie", cookies);
        using var cleared = await client.SendAsync(clear);
        // A deleted cookie is sent with an expiry at the Unix epoch. Clearing the secondary data
        // store expires two cookies, and deleting the property expires Theme.
        var expired = cleared.Headers.GetValues("Set-Cookie").Where(c => c.Contains("expires=Thu, 01 Jan 1970")).Select(c => c.Split('=')[0]);
        Assert.Equal(["SelectedSecondaryCatalogName", "SelectedSecondaryDataStoreName", "Theme"], expired.Order());
    }

    /// <summary>
    /// Sends one request with the given Cookie header and returns the response body as text.
    /// </summary>
    private static async Task<string> Send(HttpClient client, HttpMethod method, string path, string cookies)
    {
        using HttpRequestMessage request = new(method, path);
        request.Headers.Add("Cookie", cookies);
        using var response = await client.SendAsync(request);
        return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public void AboutMe_gives_the_library_assembly()
    {
        // AboutMe.Assembly must be the same assembly that holds UserSessionState.
        Assert.Same(typeof(UserSessionState).Assembly, AboutMe.Assembly);
    }
}
