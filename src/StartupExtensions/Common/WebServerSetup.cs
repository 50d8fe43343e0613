/*
 * Registers the shared web-server pieces of a service and maps its API documentation.
 * SetupCommonApplicationDependencies adds the HTTP client, context accessor, error logger, problem
 * details, optional large request limits and an optional consent-requiring cookie policy, while
 * SetupCommonApplicationFeatures configures JSON serialization, OpenAPI metadata and forwarded
 * headers. MapScalarOpenApiDocs runs on the built application, exposing the OpenAPI JSON and a
 * Scalar reference page only in selected environments, with a server URL rebuilt from proxy path
 * headers.
 */
using TELTATRO.Common;
using TELTATRO.Common.Configuration;
using TELTATRO.Common.Logging;
using TELTATRO.ServiceInfrastructure.Security;
using Humanizer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Hosting;
using Scalar.AspNetCore;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace TELTATRO.ServiceInfrastructure.StartupExtensions.Common
{
    public static class WebServerSetup
    {

        private const string API_DOCS_PATH = "api-docs";
        private const string DEV_ENV_NAME = "kub4d";

        /// <summary>
        /// Sets up common default pieces of the webapplication.  Also sets up Cookie Policy.  
        /// Allow large max message limits will set up the Kestrel settings for large message limits.
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="shouldSupportLargeMaxMessageLimits"></param>
        /// <param name="errorLogger"></param>
        public static void SetupCommonApplicationDependencies(this WebApplicationBuilder builder, IErrorLogger errorLogger, bool shouldSupportLargeMaxMessageLimits = false, bool shouldRequireCookieConsent = true)
        {
            ArgumentNullException.ThrowIfNull(builder);
            ArgumentNullException.ThrowIfNull(errorLogger);
            builder.Services.AddHttpClient();
            // The accessor is what cookie-based session state such as UserSessionState reads the
            // current request through.
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddSingleton<IErrorLogger>(errorLogger);
            builder.Services.AddProblemDetails(options =>
            {
                options.CustomizeProblemDetails = (context) =>
                {
                };
            });

            // The same body-size limit is applied through KestrelServerOptions and
            // ConfigureKestrel, and form parsing gets matching value, multipart body and multipart
            // header limits so large form uploads are not cut off by the form reader's smaller
            // defaults.
            if (shouldSupportLargeMaxMessageLimits)
            {
                builder.Services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options =>
                {
                    options.Limits.MaxRequestBodySize = 209715200L;
                });
                builder.Services.Configure<FormOptions>(x =>
                {
                    x.ValueLengthLimit = 209715200;
                    x.MultipartBodyLengthLimit = 209715200L;
                    x.MultipartHeadersLengthLimit = 209715200;
                });
                builder.WebHost.ConfigureKestrel(serverOptions =>
                {
                    serverOptions.Limits.MaxRequestBodySize = 209715200L; // if don't set default value is: 30 MB
                });
            }
            if (shouldRequireCookieConsent)
            {
                builder.Services.Configure<CookiePolicyOptions>(options =>
                {
                    // Consent is treated as always needed, so where the cookie policy middleware
                    // runs, cookies not marked IsEssential are withheld until the user consents;
                    // SameSite None is the minimum allowed.
                    options.CheckConsentNeeded = context => true;
                    // requires using Microsoft.AspNetCore.Http;
                    options.MinimumSameSitePolicy = SameSiteMode.None;
                });
            }
        }


        /// <summary>
        /// Sets up JSON options, OpenAPI and forwarded headers so the web application works behind a k8s ingress reverse proxy
        /// </summary>
        /// <param name="builder"></param>
        public static void SetupCommonApplicationFeatures(this WebApplicationBuilder builder, string apiTitle, string apiVersion)
        {
            ArgumentNullException.ThrowIfNull(builder);
            if (string.IsNullOrWhiteSpace(apiTitle))
                throw new ArgumentException("apiTitle cannot be null or empty. Provide a valid API title for OpenAPI documentation.", nameof(apiTitle));
            if (string.IsNullOrWhiteSpace(apiVersion))
                throw new ArgumentException("apiVersion cannot be null or empty. Provide a valid API version for OpenAPI documentation.", nameof(apiVersion));
            // This options object is only a holder; its ignore condition and resolver are copied
            // into the HTTP JSON options below.
            var jsonOptions = new System.Text.Json.JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                TypeInfoResolver = new DefaultJsonTypeInfoResolver
                {
                    Modifiers =
                    {
                        typeInfo =>
                        {
                            foreach (var prop in typeInfo.Properties)
                            {
                                // A property marked required but lacking a setter is relaxed to
                                // optional, so incoming JSON that omits it is not rejected as
                                // missing a required member.
                                if (prop.IsRequired && prop.Set == null)
                                {
                                    prop.IsRequired = false;
                                }
                            }
                        }
                    }
                }
            };

            builder.Services.ConfigureHttpJsonOptions(options =>
            {
                options.SerializerOptions.DefaultIgnoreCondition = jsonOptions.DefaultIgnoreCondition;
                options.SerializerOptions.TypeInfoResolver = jsonOptions.TypeInfoResolver;
            });
            builder.Services.AddOpenApi(options =>
            {
// The document transformer stamps the caller's title and version onto every generated OpenAPI
// document.
options.AddDocumentTransformer((document, context, cancellationToken) =>
{
document.Info.Title = apiTitle;
document.Info.Version = apiVersion;
return Task.CompletedTask;
});
            }); // add openapi
            builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(options =>// validation errors require this resolver
            {
                options.SerializerOptions.TypeInfoResolver = jsonOptions.TypeInfoResolver;
            });
            // Learn more about configuring OpenAPI at https://aka.ms/aspnet/openapi            
            builder.Services.AddEndpointsApiExplorer(); // needed for open api
            builder.Services.Configure<ForwardedHeadersOptions>(options =>
            {
                // Only client address and scheme are taken from X-Forwarded-For and
                // X-Forwarded-Proto; clearing the known networks and proxies lets these headers be
                // accepted from any upstream address instead of only loopback.
                options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
                options.KnownNetworks.Clear();
                options.KnownProxies.Clear();
            });

        }

        /// <summary>
        /// Creates link for scalar open api document at a url.
        /// </summary>
        /// <param name="app"></param>
        /// <param name="apiDocsPath"></param>
        /// <param name="showDocsForEnvironmentsInAdditionToDev">Additional environments that can show api-docs for scalar</param>
        public static void MapScalarOpenApiDocs(this WebApplication app, string apiDocsPath = "/api-docs", string[]? showDocsForEnvironmentsInAdditionToDev = null)
        {
            ArgumentNullException.ThrowIfNull(app);
            if (string.IsNullOrWhiteSpace(apiDocsPath))
                throw new ArgumentException("apiDocsPath cannot be null or empty.", nameof(apiDocsPath));
            // Docs are mapped in Development, in any environment whose name starts with
            // DEV_ENV_NAME (for example kub4d-test), or in an environment listed exactly in the
            // extra array; elsewhere no docs endpoints exist.
            if (app.Environment.IsDevelopment() || app.Environment.EnvironmentName.StartsWith(DEV_ENV_NAME) ||
                (showDocsForEnvironmentsInAdditionToDev != null && showDocsForEnvironmentsInAdditionToDev.Contains(app.Environment.EnvironmentName)))
            {
                app.MapOpenApi("/openapi/{documentName}.json");
                // accessible at the api-docs end point
                app.MapScalarApiReference(apiDocsPath, (options, context) =>
                {
                    // The Scalar callback runs per request, so the server URL reflects the scheme
                    // and host seen for that request, which forwarded headers may have rewritten.
                    var scheme = context.Request.Scheme;
                    var hostName = context.Request.Host.ToString();

                    string? additionalPath = string.Empty;

                    // Check for forwarded path headers
                    string[] pathHeaders = ["X-Original-URL", "X-Forwarded-Path", "X-Forwarded-Prefix", "X-Real-Path"];
                    // Headers are tried in order and the first one yielding a prefix wins; with
                    // apiDocsPath /api-docs, a value /svc/api-docs gives /svc, a value /svc/ gives
                    // /svc, and a value /api-docs matches at index 0, yields nothing and moves on
                    // to the next header.
                    foreach (var header in pathHeaders)
                    {
                        if (context.Request.Headers.TryGetValue(header, out var headerValue))
                        {
                            var path = headerValue.ToString();

                            // Extract the API docs prefix from the full path
                            // e.g., "/my-prefix/api-docs" -> "/my-prefix"
                            var apiDocsIndex = path.IndexOf(apiDocsPath, StringComparison.OrdinalIgnoreCase);
                            if (apiDocsIndex > 0)
                            {
                                additionalPath = path.Substring(0, apiDocsIndex);
                                break;
                            }
                            else if (!path.Contains(apiDocsPath))
                            {
                                // If apiDocsPath is not in the header, assume the whole thing is the prefix
                                additionalPath = path.TrimEnd('/');
                                break;
                            }
                        }
                    }

                    var serverUrl = $"{scheme}://{hostName}{additionalPath}";
                    // Every request to the docs page writes this line to standard output.
                    Console.WriteLine("Someone accessed Scalar server.  URL Base = " + serverUrl);
                    options.AddServer(new ScalarServer(serverUrl));
                        
                });

            }
        }


    }
}
