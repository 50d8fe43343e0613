using TELTATRO.Common.Tenancy;

namespace TELTATRO.ServiceInfrastructure.StartupExtensions.Common;

/// <summary>
/// Turns on the tenancy-changes subscriber in SetTenancyConfiguration and carries an optional extra
/// handler.
/// </summary>
public sealed class AutomaticTenancyRefresherSetupOptions
{
    /// <summary>
    /// The name of the section in the service's appsettings.json file where the queue defintions are stored.
    /// </summary>
    public string TenancyChangesSubscriberServiceBusConfigurationSectionName { get; }

    /// <summary>
    /// Optional delegate that runs after catalog refresh.
    /// </summary>
    public Func<IServiceProvider, ITenantCatalog, Task>? AdditionalTenancyChangesHandler { get; init; }

    /// <summary>
    /// A null section name makes SetTenancyConfiguration skip the subscriber and only warn.
    /// </summary>
    public AutomaticTenancyRefresherSetupOptions(string tenancyChangesSubscriberServiceBusConfigurationSectionName = "ServiceBusConfiguration")
    {
        TenancyChangesSubscriberServiceBusConfigurationSectionName = tenancyChangesSubscriberServiceBusConfigurationSectionName;
    }
}
