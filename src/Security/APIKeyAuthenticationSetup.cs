using TELTATRO.IdentityClient.Basic.Configuration;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace TELTATRO.ServiceInfrastructure.Security
{


    public static class APIKeyAuthenticationSetup
    {
        /// <summary>
        /// Implements both interfaces so that NamedKeysOf finds its named keys. APIKey must be set
        /// at initialization, and NamedAPIKeys defaults to an empty array.
        /// </summary>
        internal sealed class APIKeyConfig : IAPIKeyConfig, INamedAPIKeysConfig
        {
            public required string APIKey { get; set; }
            public bool DisableAuthorizationRequirement { get; set; } = false;
            public IReadOnlyList<NamedAPIKey> NamedAPIKeys { get; set; } = Array.Empty<NamedAPIKey>();
        }

        public const string APIKeyScheme = "APIKey";
        public const string APIKeyPolicyName = "APIKeyPolicy";
        public const string APIScopePolicyName = "APIScope";

        /// <summary>
        /// Authentication scheme names accepted by routes that accept either a
        /// user bearer token or the static API key (e.g. "Service Presents"
        /// endpoints). A scheme combination that includes <see cref="APIKeyScheme"/>
        /// must be added with <see cref="AddBearerTokenAndAPIKeyAuthentication"/>
        /// (which registers a "Bearer" scheme) or <see cref="AddAPIKeyAuthentication"/>
        /// (which registers a no-result "Bearer" fallback for S2S-only services).
        /// </summary>
        public const string CombinedAuthSchemes = $"{JwtBearerDefaults.AuthenticationScheme},{APIKeyScheme}";

        /// <summary>
        /// Claim type carrying the friendly name of a matched <see cref="NamedAPIKey"/>.
        /// Read it via <c>User.GetAPIKeyName()</c>.
        /// </summary>
        public const string APIKeyNameClaimType = "b3:api-key-name";

        /// <summary>
        /// A config that does not implement INamedAPIKeysConfig, or whose list is null, yields an
        /// empty list, so callers can use Count without checking for null.
        /// </summary>
        internal static IReadOnlyList<NamedAPIKey> NamedKeysOf(IAPIKeyConfig config) =>
            (config as INamedAPIKeysConfig)?.NamedAPIKeys ?? Array.Empty<NamedAPIKey>();

        public static void AddAPIKeyAuthentication(this IServiceCollection services, IAPIKeyConfig config)
        {
            var namedKeys = NamedKeysOf(config);
            // With neither a legacy key nor any named key, nothing is registered: no scheme, no
            // handler and no policies.
            if (!String.IsNullOrEmpty(config.APIKey) || namedKeys.Count > 0)
            {
                services.AddAuthentication()
                    .AddScheme<APIKeyAuthenticationSchemeOptions, APIKeyAuthenticationHandler>(APIKeyScheme, opts =>
                    {
                        opts.APIKey = config.APIKey;
                        opts.NamedKeys = namedKeys;
                    });

                services.AddTransient<NoResultBearerAuthenticationHandler>();
                services.AddOptions<AuthenticationSchemeOptions>(JwtBearerDefaults.AuthenticationScheme)
                    .Validate(_ => true);
                services.PostConfigure<AuthenticationOptions>(options =>
                {
                    if (options.SchemeMap.ContainsKey(JwtBearerDefaults.AuthenticationScheme))
                    {
                        return;
                    }

                    options.AddScheme(JwtBearerDefaults.AuthenticationScheme, scheme =>
                    {
                        scheme.HandlerType = typeof(NoResultBearerAuthenticationHandler);
                    });
                });

                services.AddAuthorization(options =>
                {
                    // When the requirement is disabled, both named policies admit every request,
                    // and the early return leaves DefaultPolicy at the framework default.
                    if (config.DisableAuthorizationRequirement)
                    {
                        var bypassPolicy = new AuthorizationPolicyBuilder()
                            .RequireAssertion(_ => true)
                            .Build();
                        options.AddPolicy(APIKeyPolicyName, bypassPolicy);
                        options.AddPolicy(APIScopePolicyName, bypassPolicy);
                        return;
                    }

                    options.DefaultPolicy = new AuthorizationPolicyBuilder()
                        .AddAuthenticationSchemes(JwtBearerDefaults.AuthenticationScheme, APIKeyScheme)
                        .RequireAuthenticatedUser()
                        .Build();

                    options.AddPolicy(APIKeyPolicyName, BuildAPIKeyAuthorizationPolicy());

                    options.AddPolicy(APIScopePolicyName, policy =>
                    {
                        policy.AddAuthenticationSchemes(JwtBearerDefaults.AuthenticationScheme, APIKeyScheme);
                        policy.RequireAuthenticatedUser();
                    });
                });
            }
        }

        private static AuthorizationPolicy BuildAPIKeyAuthorizationPolicy()
        {
            return new AuthorizationPolicyBuilder()
               .AddAuthenticationSchemes(APIKeyScheme)
               .RequireAuthenticatedUser()
               .Build();
        }

        /// <summary>
        /// Adds a global MVC filter that requires an authenticated user from the APIKey scheme; its
        /// policy is the same as the one BuildAPIKeyAuthorizationPolicy builds.
        /// </summary>
        public static void AddAPIKeyAuthorizationFilter(this FilterCollection filters)
        {
            AuthorizationPolicy policy =
                new AuthorizationPolicyBuilder()
                   .AddAuthenticationSchemes(APIKeyScheme)
                   .RequireAuthenticatedUser()
                   .Build();

            filters.Add(new AuthorizeFilter(policy));
        }

        /// <summary>
        /// Registers a JwtBearer ("Bearer") scheme that validates user tokens
        /// issued by the Basic identity service, together with the APIKey scheme,
        /// and adds the API key and API scope authorization policies.
        /// </summary>
        public static void AddBearerTokenAndAPIKeyAuthentication(this IServiceCollection services, IAPIKeyConfig config, IBasicAuthConfiguration authConfiguration, BearerTokenValidationParameters? bearerTokenValidationParameters = null)
        {
            // This makes the policy scheme the default. The routing only checks whether the header
            // exists, so a request with a wrong key goes to APIKey, gets NoResult, and is never
            // tried as a bearer token through the default scheme.
            services.AddAuthentication(CombinedAuthSchemes)
                // The default scheme forwards to APIKey when the request carries the header, else to Bearer.
                .AddPolicyScheme(CombinedAuthSchemes, CombinedAuthSchemes, options => options.ForwardDefaultSelector = context =>
                    context.Request.Headers.ContainsKey(AuthConstants.APIKeyHeaderName) ? APIKeyScheme : JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer(options =>
                {
                    options.Authority = authConfiguration.Authority!;
                    options.TokenValidationParameters = BuildTokenValidationParameters(
                        bearerTokenValidationParameters);
                })
                .AddScheme<APIKeyAuthenticationSchemeOptions, APIKeyAuthenticationHandler>(APIKeyScheme, opts =>
                {
                    // The APIKey scheme is added even when no key is configured; the handler then
                    // logs a warning and returns NoResult for each request.
                    opts.APIKey = config.APIKey;
                    opts.NamedKeys = NamedKeysOf(config);
                });

            services.AddAuthorization(options =>
            {
                // Unlike AddAPIKeyAuthentication, this leaves DefaultPolicy alone. APIScope names
                // no schemes, so it goes through the default policy scheme and accepts either a
                // user token or an API key, depending on the header.
                if (!config.DisableAuthorizationRequirement)
                {
                    AuthorizationPolicy apiKeyPolicy =
                      new AuthorizationPolicyBuilder()
                        .AddAuthenticationSchemes(APIKeyScheme)
                        .RequireAuthenticatedUser()
                        .Build();
                    options.AddPolicy(APIKeyPolicyName, apiKeyPolicy);

                    options.AddPolicy(APIScopePolicyName, policy =>
                    {
                        policy.RequireAuthenticatedUser();
                    });
                }
                else
                {
                    var bypassPolicy = new AuthorizationPolicyBuilder()
                        .RequireAssertion(_ => true)
                        .Build();
                    options.AddPolicy(APIKeyPolicyName, bypassPolicy);
                    options.AddPolicy(APIScopePolicyName, bypassPolicy);
                }
            });
        }

        /// <summary>
        /// Each request sent through this client gets the key. A null or empty key leaves requests
        /// unchanged.
        /// </summary>
        public static IHttpClientBuilder AddAPIKeyHeader(this IHttpClientBuilder builder, string? apiKey)
        {
            return builder.AddHttpMessageHandler(() => new APIKeyDelegatingHandler(apiKey));
        }

        /// <summary>
        /// Removing the header first means the new value replaces any earlier one instead of being
        /// added beside it; a null or empty key leaves the client's headers untouched.
        /// </summary>
        public static void AddAPIKeyHeader(this HttpClient c, string? apiKey)
        {
            if (!String.IsNullOrEmpty(apiKey))
            {
                c.DefaultRequestHeaders.Remove("X-API-KEY");
                c.DefaultRequestHeaders.Add("X-API-KEY", apiKey);
            }
        }

        private static TokenValidationParameters BuildTokenValidationParameters(
            BearerTokenValidationParameters? bearerTokenValidationParameters)
        {
            // Audience is never validated. Issuer validation and the signing key change only when
            // the override supplies them; otherwise TokenValidationParameters keeps its defaults.
            var validationParameters = new TokenValidationParameters
            {
                ValidateAudience = false
            };

            if (bearerTokenValidationParameters is not null)
            {
                if (bearerTokenValidationParameters.ValidateIssuer.HasValue)
                {
                    validationParameters.ValidateIssuer = bearerTokenValidationParameters.ValidateIssuer.Value;
                }

                if (bearerTokenValidationParameters.IssuerSigningKey is not null)
                {
                    validationParameters.IssuerSigningKey = bearerTokenValidationParameters.IssuerSigningKey;
                }
            }

            return validationParameters;
        }
    }
}
