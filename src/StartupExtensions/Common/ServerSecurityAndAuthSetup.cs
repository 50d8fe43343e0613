/*
 * Configures authentication, authorization, CORS and data protection for a web application from
 * its configuration. SetupCommonApplicationAuth reads the auth, AppSettings and NamedAPIKeys
 * sections, then picks exactly one of three setups: an allow-everyone mode, an API-key-only mode,
 * or combined bearer token and API key authentication built by AddAuth. The choice depends on
 * whether an auth section exists, on AppSettings flags and on whether named keys are configured,
 * and invalid combinations fail at startup with InvalidOperationException.
 */
using System.IdentityModel.Tokens.Jwt;
using TELTATRO.Common;
using TELTATRO.Common.Configuration;
using TELTATRO.Common.Logging;
using TELTATRO.Common.OtherExtensions;
using TELTATRO.IdentityClient.Basic.Configuration;
using TELTATRO.IdentityClient.Basic.Infrastructure;
using TELTATRO.ServiceInfrastructure.Logging;
using TELTATRO.ServiceInfrastructure.Security;
using Humanizer;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Primitives;

namespace TELTATRO.ServiceInfrastructure.StartupExtensions.Common;

public static class ServerSecurityAndAuthSetup
{
    /// <summary>
    /// Sets up common Auth.  Reads the auth, app settings, named API keys and token validation parameters from appsettings and registers the matching security infrastructure.
    /// It expects the BasicAuthConfiguration (or AuthConfiguration) section to be bound, unless APIKey-only authentication is configured.
    /// </summary>
    /// <param name="builder"></param>
    public static void SetupCommonApplicationAuth(this WebApplicationBuilder builder, IErrorLogger errorLogger, BearerTokenValidationParameters? bearerTokenValidationParameters
    = null, bool enableDataProtection = true)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(errorLogger);
        BasicAuthConfiguration? authConfiguration = builder.Configuration.GetSection("BasicAuthConfiguration").Get<BasicAuthConfiguration>();
        
        if (authConfiguration == null)
        {
            // The BasicAuthConfiguration section wins; AuthConfiguration is only consulted when
            // the first section is absent or binds to null.
            authConfiguration = builder.Configuration.GetSection("AuthConfiguration").Get<BasicAuthConfiguration>();
        }

        ServiceConfiguration? serviceConfiguration = builder.Configuration.GetSection("AppSettings").Get<ServiceConfiguration>();
        if (serviceConfiguration == null)
        {
            throw new InvalidOperationException("Required 'AppSettings' section was not found in the appsettings configuration. Ensure the AppSettings section exists with valid ServiceConfiguration values.");
        }

        List<NamedAPIKey> namedApiKeys = builder.Configuration.GetSection("NamedAPIKeys").Get<List<NamedAPIKey>>() ?? new List<NamedAPIKey>();
        // API-key-only mode needs both no auth section at all and either AuthenticationType APIKey
        // or at least one named key; for example, no auth section plus two NamedAPIKeys entries
        // selects it even when AuthenticationType is something else.
        bool useApiKeyOnlyAuth = authConfiguration == null
            && (serviceConfiguration.AuthenticationType == AuthenticationType.APIKey
                || namedApiKeys.Count > 0);

        if (authConfiguration == null && !useApiKeyOnlyAuth)
        {
            throw new InvalidOperationException(
                "AuthConfiguration or BasicAuthConfiguration is not set in the appsettings configurations. " +
                "Ensure one of these sections exists with valid values, or set AppSettings.APIKey (and omit BasicAuthConfiguration) for APIKey-only authentication.");
        }

        // DisableAuthorizationRequirement is checked first and overrides both other modes, even
        // when an auth section or API keys are configured.
        if (serviceConfiguration.DisableAuthorizationRequirement)
        {
            // Registering the anonymous handler as default and also under the Bearer and APIKey
            // names means endpoints that ask for those schemes explicitly still authenticate
            // without credentials.
            builder.Services
                .AddAuthentication(options =>
                {
                    options.DefaultAuthenticateScheme = "AllowAnonymous";
                    options.DefaultChallengeScheme = "AllowAnonymous";
                })
                .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, AllowAnonymousAuthenticationHandler>("AllowAnonymous", options => { })
                .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, AllowAnonymousAuthenticationHandler>("Bearer", options => { })
                .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, AllowAnonymousAuthenticationHandler>("APIKey", options => { });
            builder.Services.AddAuthorization();
        }
        else if (useApiKeyOnlyAuth)
        {
            AddAPIKeyOnlyAuth(builder.Services, serviceConfiguration, namedApiKeys);
        }
        else
        {
            BearerTokenValidationParametersConfiguration? bearerTokenValidationParametersConfiguration = builder.Configuration.GetSection("BearerTokenValidationParametersConfiguration").Get<BearerTokenValidationParametersConfiguration>();
            // authConfiguration is non-null here, because a null section either selected
            // API-key-only mode or caused the exception above.
            AddAuth(builder.Services, authConfiguration, serviceConfiguration, bearerTokenValidationParametersConfiguration, namedApiKeys, bearerTokenValidationParameters);
        }

        builder.Services.AddCors(o =>
        {
            // The policy allows any origin, method and header, and applies only where endpoints or
            // middleware refer to it by the name OpenCorsPolicy.
            o.AddPolicy("OpenCorsPolicy", y =>
            {
                y.AllowAnyOrigin()
                      .AllowAnyMethod()
                      .AllowAnyHeader();
            });
        });

        // The scope-or-role handler and policy provider are registered whenever an auth section
        // exists, including in the allow-everyone mode, but never in API-key-only mode.
        if (authConfiguration != null)
        {
            builder.Services.AddSingleton<IBasicAuthConfiguration>(authConfiguration);
            builder.Services.AddSingleton<IAuthorizationHandler, HasScopeOrRoleHandlerBasic>();
            builder.Services.AddSingleton<IAuthorizationPolicyProvider, AuthorizationPolicyProvider>();
        }

        if (enableDataProtection)
        {
            var configBasePath = builder.Configuration["ConfigBasePath"];
            // Keys are persisted as files in the ConfigBasePath directory; when that root key is
            // missing, startup continues and only logs a warning.
            if (configBasePath != null)
            {
                builder.Services.AddDataProtection()
                .PersistKeysToFileSystem(new DirectoryInfo(configBasePath));
            }
            else
            {
                errorLogger.AddWarningToErrorLog("ConfigBasePath was not found in the root of builder.Configuration.  No Data Protection is added", LogMetaData.None);
            }
        }
    }

    /// <summary>
    /// Makes APIKey the default scheme and binds the single AppSettings key and the named keys into
    /// its options.
    /// </summary>
    private static void AddAPIKeyOnlyAuth(
        IServiceCollection services,
        ServiceConfiguration appConfiguration,
        List<NamedAPIKey> namedKeys)
    {
        // Default scheme must be APIKey. Bearer is registered as a pass-through fallback only to support
        // authentication handlers that may try 'Bearer' by name.
        services
            .AddAuthentication("APIKey")
            .AddScheme<APIKeyAuthenticationSchemeOptions, APIKeyAuthenticationHandler>("APIKey", opts =>
            {
                opts.APIKey = appConfiguration.APIKey;
                opts.NamedKeys = namedKeys;
            })
            .AddScheme<AuthenticationSchemeOptions, PassThroughAuthenticationHandler>("Bearer", options => { });

        services.AddAuthorization(options =>
        {

            // One policy that authenticates through APIKey only and requires an authenticated user
            // is shared by the default policy and the names APIKeyPolicy and APIScope, so
            // endpoints naming either policy get the same check.
            var policy =
                new AuthorizationPolicyBuilder()
                    .AddAuthenticationSchemes("APIKey")
                    .RequireAuthenticatedUser()
                    .Build();
            options.DefaultPolicy = policy;
            options.AddPolicy("APIKeyPolicy", policy);
            options.AddPolicy("APIScope", policy);
        });
    }

    private static void AddAuth(this IServiceCollection serviceCollection,
                                            IBasicAuthConfiguration authConfiguration,
                                            IServiceConfiguration serviceConfiguration,
                                            BearerTokenValidationParametersConfiguration? bearerTokenValidationParametersConfiguration, List<NamedAPIKey> namedKeys, BearerTokenValidationParameters? givenBearerTokenValidationParameters)
    {
        // Parameters passed by the caller replace the configured ones entirely; otherwise issuer
        // validation defaults to false and the signing key is the UTF-8 bytes of the configured
        // symmetric key, left null when the section or key is missing or empty.
        BearerTokenValidationParameters bearerTokenValidationParameters = givenBearerTokenValidationParameters ?? new BearerTokenValidationParameters
        {
            ValidateIssuer = bearerTokenValidationParametersConfiguration?.ValidateIssuer ?? false,
            IssuerSigningKey = bearerTokenValidationParametersConfiguration != null && !bearerTokenValidationParametersConfiguration.IssuerSymmetricSigningKey.IsNullOrEmpty()
                ? new Microsoft.IdentityModel.Tokens.SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(bearerTokenValidationParametersConfiguration.IssuerSymmetricSigningKey!))
                : null
        };
        // AuthenticationType None turns off the API key authorization requirement in this combined
        // mode.
        APIKeyAuthenticationSetup.APIKeyConfig apiKeyConfig = new()
        {
            DisableAuthorizationRequirement = serviceConfiguration.AuthenticationType == AuthenticationType.None,
            APIKey = serviceConfiguration.APIKey,
            NamedAPIKeys = namedKeys
        };
        APIKeyAuthenticationSetup.AddBearerTokenAndAPIKeyAuthentication(serviceCollection, apiKeyConfig, authConfiguration, bearerTokenValidationParameters);
    }
}
