using TELTATRO.Common;
using TELTATRO.Common.Configuration;
using TELTATRO.Common.Logging;
using TELTATRO.Common.Tenancy;
using TELTATRO.Messaging.AzureServiceBus.Configuration;
using TELTATRO.Messaging.AzureServiceBus.Subscriber;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.ServiceInfrastructure.Tenancy;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;

namespace TELTATRO.ServiceInfrastructure.StartupExtensions.Common;

/// <summary>
/// Loads the tenant catalog at startup, registers it as a singleton, and optionally subscribes to
/// tenancy-change messages that reload it.
/// </summary>
public static class B3TenancySetup
{
    /// <summary>
    /// Thin pass-through for callers that don't care about exact sectionName and uses default values for that.
    /// </summary>
    /// <param name="builder">the host application builder you're working with.</param>
    /// <param name="errorLogger">Logger you need for internal libraries to do their thing.</param>
    /// <param name="tenancyChangesHandler">What you need done after things are configured. Usually you'd subscribe to tenant stuff here, or set up some resturant... that would require subscriptions.</param>
    /// <param name="tenancyConfigurationSectionName">Override the default section name this would need to look for the tenant configurations jsonified into.</param>
    /// <param name="cancellationToken">Cancels the initial tenant load.</param>
    /// <returns>Underlying TenantCatalog.</returns>
    public static async Task<ITenantCatalog> SetupTenancy(
        this WebApplicationBuilder builder,
        IErrorLogger errorLogger,
        Func<IServiceProvider, ITenantCatalog, Task>? tenancyChangesHandler = null,
        string tenancyConfigurationSectionName = "AppSettings:AllTenants",
        CancellationToken cancellationToken = default)
    {
        // Passes null resilience options, so the loader gets no tuning from this overload.
        return await SetupTenancy(
            builder,
            errorLogger,
            resilienceOptions: null,
            tenancyChangesHandler,
            tenancyConfigurationSectionName,
            cancellationToken);
    }

    /// <summary>
    /// Fully-specified overload for callers tuning subscription resilience
    /// (retry, circuit breaker). See <see cref="TenancyResilienceOptions"/>
    /// for the simple-vs-custom decision and the default-safety contract.
    /// </summary>
    /// <param name="builder">the host application builder you're working with.</param>
    /// <param name="errorLogger">Logger you need for internal libraries to do their thing.</param>
    /// <param name="tenancyChangesHandler">What you need done after things are configured. Usually you'd subscribe to tenant stuff here.</param>
    /// <param name="tenancyConfigurationSectionName">Override the default section name this would need to look for the tenant configurations jsonified into.</param>
    /// <param name="cancellationToken">Cancels the initial tenant load.</param>
    public static async Task<ITenantCatalog> SetupTenancy(
        this WebApplicationBuilder builder,
        IErrorLogger errorLogger,
        TenancyResilienceOptions? resilienceOptions,
        Func<IServiceProvider, ITenantCatalog, Task>? tenancyChangesHandler = null,
        string tenancyConfigurationSectionName = "AppSettings:AllTenants",
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(errorLogger);

        AutomaticTenancyRefresherSetupOptions? automaticTenancyRefresherSetupOptions = null;
        // The refresher is configured only when TenantConfigurationQueryUrl is set. Without it,
        // tenancyChangesHandler is dropped and never runs.
        if (!string.IsNullOrEmpty(builder.Configuration["TenancyClientConfiguration:TenantConfigurationQueryUrl"]))
        {
            automaticTenancyRefresherSetupOptions = new AutomaticTenancyRefresherSetupOptions("ServiceBusConfiguration")
            {
                AdditionalTenancyChangesHandler = tenancyChangesHandler
            };
        }

        // Reads the RUN_ENVIRONMENT variable, not the hosting environment name. An exact "test"
        // drops the refresher even when the query URL is set.
        string? environmentName = System.Environment.GetEnvironmentVariable("RUN_ENVIRONMENT");

        ITenantCatalog tenantCatalog = await SetTenancyConfiguration(
            builder, errorLogger,
            environmentName == "test" ? null : automaticTenancyRefresherSetupOptions,
            resilienceOptions,
            tenancyConfigurationSectionName, cancellationToken);

        return tenantCatalog;
    }

    /// <summary>
    /// Hydrates the local tenant catalog and registers the up-to-date tenant info in a singleton.
    /// Also tunes subscription resilience (retry, circuit breaker). See <see cref="TenancyResilienceOptions"/>.
    /// </summary>
    /// <param name="builder">the host application builder you're working with.</param>
    /// <param name="errorLogger">Logger you need for internal libraries to do their thing.</param>
    /// <param name="tenancyRefresherSetupOptions">Options for setting up the tenancy refresher - may be null when app/service won't support automatic refreshing.</param>
    /// <param name="resilienceOptions">Retry/circuit-breaker tuning, or null for the documented built-in defaults.</param>
    /// <param name="tenancyConfigurationSectionName">Override the default section name this would need to look for the tenant configurations jsonified into.</param>
    /// <param name="cancellationToken">Cancels the initial tenant load.</param>
    /// <returns>Underlying TenantCatalog.</returns>
    public static async Task<ITenantCatalog> SetTenancyConfiguration(
        this WebApplicationBuilder builder,
        IErrorLogger errorLogger,
        AutomaticTenancyRefresherSetupOptions? tenancyRefresherSetupOptions = null,
        TenancyResilienceOptions? resilienceOptions = null,
        string tenancyConfigurationSectionName = "AppSettings:AllTenants",
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(errorLogger);

        // Create the writable catalog first so we can use it in the loader
        var tenantCatalog = new TELTATRO.Common.Tenancy.TenantCatalog();

        // Create the configuration loader with the error logger and resilience options.
        TenantConfigurationLoader configurationLoader = new(errorLogger, resilienceOptions);

        // Load the tenants into the local tenant catalog.
        await ReloadTenants(errorLogger, tenantCatalog, builder.Configuration, configurationLoader, cancellationToken, tenancyConfigurationSectionName);

        // Register the tenant catalog as singleton representing local cache.
        builder.Services.AddSingleton<ITenantCatalog>(tenantCatalog);

        // Set up the handler to respond to tenancy changes, so the local tenant catalog can be updated when necessary.
        if (tenancyRefresherSetupOptions?.TenancyChangesSubscriberServiceBusConfigurationSectionName != null)
        {
            // Reached only after the initial load succeeded; a failed load throws before the
            // catalog is registered. Reloads reuse the same catalog and loader, so they update the
            // registered singleton.
            await SetupTenancyChangesSubscriber(builder, errorLogger, tenantCatalog, configurationLoader, tenancyRefresherSetupOptions, tenancyConfigurationSectionName);
        }
        else
        {
            // Covers both null options and options whose section name is null.
            errorLogger.AddWarningToErrorLog(
                "B3TenancySetup.SetTenancyConfiguration(): tenancyRefresherSetupOptions is null or empty. Tenancy changes subscriber will not be set up.",
                LogMetaData.None);
        }

        return tenantCatalog;
    }

    private static async Task SetupTenancyChangesSubscriber(
        WebApplicationBuilder builder,
        IErrorLogger errorLogger,
        IWritableTenantCatalog tenantCatalog,
        TenantConfigurationLoader configurationLoader,
        AutomaticTenancyRefresherSetupOptions tenancyRefresherSetupOptions,
        string tenancyConfigurationSectionName)
    {
        // Resolve the Service Bus Configuration
        ServiceBusConfiguration? serviceBusConfiguration = builder.Configuration
            .GetSection(tenancyRefresherSetupOptions.TenancyChangesSubscriberServiceBusConfigurationSectionName)
            .Get<ServiceBusConfiguration>();

        // Only a warning. Startup continues with a catalog that no message will refresh.
        if (string.IsNullOrEmpty(serviceBusConfiguration?.ConnectionString))
        {
            errorLogger.AddWarningToErrorLog(
                "SetupTenancyChangesSubscriber(): ServiceBusConfiguration.ConnectionString is null or empty. Cannot get Tenancy Changes!",
                LogMetaData.None);

            return;
        }

        // Set up the Service Bus Subscriber to listen for the Tenancy Changes Event Messages.
        AsbSubscriberFactory<Saga> tenancyChangesSbSubscriberFactory = new(serviceBusConfiguration, errorLogger);

        // Create the tenancy changes subscriber with required dependencies
        TenancyChangesSubscriber tenancyChangesSubscriber =  TenancyChangesSubscriber.Create(tenancyChangesSbSubscriberFactory, errorLogger);

        // Subscription starts only when this service is first resolved. The container caches the
        // Task, so later resolves share that one subscription.
        builder.Services.AddSingleton<Task<TenancyChangesSubscriber>>(async serviceProvider =>
        {
            // A new GUID each time the factory runs, so separate processes never pass the same
            // key.
            string key = $"tenancy-{Guid.NewGuid()}";

            // Listen to the tenancy changes event messages and reload the tenants when a change message is received.
            await tenancyChangesSubscriber.SubscribeToTenancyChanges(async (args) =>
            {
                // A failed reload is logged here and not rethrown into the subscriber.
                try
                {
                    errorLogger.AddToSystemLog(
                        "Tenancy changes detected. Now tenants will be refreshed.",
                        LogMetaData.None);

                    // CancellationToken.None, because nothing from the message args is used; a
                    // reload runs to completion. triggeredBy records the message as the source.
                    await ReloadTenants(
                        errorLogger,
                        tenantCatalog,
                        builder.Configuration,
                        configurationLoader,
                        CancellationToken.None,
                        tenancyConfigurationSectionName,
                        triggeredBy: "service-bus-notification");

                    // Runs only after a reload that did not throw. Its own failure is logged
                    // separately, so it is not reported as a reload failure.
                    if (tenancyRefresherSetupOptions.AdditionalTenancyChangesHandler != null)
                    {
                        try
                        {
                            // serviceProvider is the one captured by the singleton factory, not a
                            // per-message scope.
                            await tenancyRefresherSetupOptions.AdditionalTenancyChangesHandler(serviceProvider, tenantCatalog);
                        }
                        catch (Exception ex)
                        {
                            errorLogger.AddToErrorLog(ex, "Error while executing AdditionalTenancyChangesHandler", LogMetaData.None);
                        }
                    }
                }
                catch (Exception ex)
                {
                    errorLogger.AddToErrorLog(ex, "Error while trying to reload tenants", LogMetaData.None);
                }
            },
            key, default, true);

            return tenancyChangesSubscriber;
        });
    }

    /// <summary>
    /// Loads the tenant catalog using the config available from various sources.
    /// </summary>
    /// <param name="errorLogger">The event logger.</param>
    /// <param name="tenantCatalog">The tenant catalog.</param>
    /// <param name="appConfiguration">The app configuration.</param>
    /// <param name="configurationLoader">The configuration loader instance to use.</param>
    /// <param name="tenancyConfigurationSectionName">the configuration section name to use.</param>
    /// <param name="cancellationToken">The cancellation token to use.</param>
    /// <param name="triggeredBy">WHICH process or component called us. One of "startup", "catalog-missing", "service-bus-notification".</param>
    private static async Task ReloadTenants(
        IErrorLogger errorLogger,
        IWritableTenantCatalog tenantCatalog,
        ConfigurationManager appConfiguration,
        TenantConfigurationLoader configurationLoader,
        CancellationToken cancellationToken,
        string tenancyConfigurationSectionName,
        string triggeredBy = "startup"
        )
    {
        // Re-read on every reload, so configuration changes since startup are picked up. A missing
        // section throws at startup and on message-driven reloads alike.
        TenancyClientConfiguration? tenancyClientConfiguration = appConfiguration
            .GetSection("TenancyClientConfiguration")
            .Get<TenancyClientConfiguration>();

        if (tenancyClientConfiguration == null)
        {
            throw new InvalidOperationException("'TenancyClientConfiguration' section not found in the appsettings configuration. Ensure this section exists, even if empty. This is to confirm one way or the other how tenancy is handled in this application.");
        }

        // These two checks only warn; loading still goes ahead.
        if (string.IsNullOrWhiteSpace(tenancyClientConfiguration.TenantConfigurationQueryUrl))
        {
            errorLogger.AddWarningToErrorLog(
                "'TenancyClientConfiguration.TenantConfigurationQueryUrl' is null or empty.",
                LogMetaData.None);
        }

        if (string.IsNullOrWhiteSpace(tenancyClientConfiguration.ApplicationTenantArea))
        {
            errorLogger.AddWarningToErrorLog(
                "'TenancyClientConfiguration.ApplicationTenantArea' is null or empty.",
                LogMetaData.None);
        }

        CommandResponse loadTenantsCmdResponse = await configurationLoader
            .LoadTenantsFromAllAvailableSources(tenantCatalog, tenancyClientConfiguration, appConfiguration, null, tenancyConfigurationSectionName, null, null, cancellationToken, triggeredBy);
        
        // Throws with the loader's message and exception. At startup this aborts before the
        // catalog is registered.
        if (!loadTenantsCmdResponse.WasSuccessful)
        {
            throw new InvalidOperationException("Failed to load tenant configuration: " + loadTenantsCmdResponse.Message, loadTenantsCmdResponse.Exception);
        }

        // The loader's success message is logged as a trace entry.
        errorLogger.AddToSystemLog(
                new LogEntryTypes.TraceEventLog(loadTenantsCmdResponse.Message, LogMetaData.None));
    }
}
