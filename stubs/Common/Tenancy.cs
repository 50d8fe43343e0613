// Stand-in for the tenancy part of the maker's unpublished TELTATRO.Common package.

namespace TELTATRO.Common.Tenancy
{
    public class DataStoreConfiguration
    {
        public string Name { get; set; } = string.Empty;
    }

    public class EventStoreConfiguration
    {
        public string Name { get; set; } = string.Empty;
    }

    public class Tenant
    {
        public string Code { get; set; } = string.Empty;
        public string? Area { get; set; }
        public Dictionary<string, DataStoreConfiguration>? DataStoreConfigurations { get; set; }
        public Dictionary<string, EventStoreConfiguration>? EventStoreConfigurations { get; set; }
    }

    public interface ITenantCatalog
    {
        IReadOnlyDictionary<string, Tenant> AllTenants { get; }

        /// <summary>
        /// On a miss, runs the reload handler when one is set and looks again.
        /// </summary>
        Task<Tenant?> GetTenantByCode(string tenantCode);
    }

    public interface IWritableTenantCatalog : ITenantCatalog
    {
        void SetTenants(IEnumerable<Tenant> tenants);
        void SetReloadTenantsHandler(Func<CancellationToken, Task> reloadTenantsHandler);
    }

    public class TenantCatalog : IWritableTenantCatalog
    {
        private volatile Dictionary<string, Tenant> _tenants = new(StringComparer.OrdinalIgnoreCase);
        private Func<CancellationToken, Task>? _reloadTenantsHandler;

        public IReadOnlyDictionary<string, Tenant> AllTenants => _tenants;

        public void SetTenants(IEnumerable<Tenant> tenants)
        {
            Dictionary<string, Tenant> replacement = new(StringComparer.OrdinalIgnoreCase);
            foreach (var tenant in tenants)
            {
                replacement[tenant.Code] = tenant;
            }
            _tenants = replacement;
        }

        public void SetReloadTenantsHandler(Func<CancellationToken, Task> reloadTenantsHandler) =>
            _reloadTenantsHandler = reloadTenantsHandler;

        public async Task<Tenant?> GetTenantByCode(string tenantCode)
        {
            if (_tenants.TryGetValue(tenantCode, out var tenant))
            {
                return tenant;
            }
            var reloadTenantsHandler = _reloadTenantsHandler;
            if (reloadTenantsHandler == null)
            {
                return null;
            }
            await reloadTenantsHandler(CancellationToken.None);
            return _tenants.GetValueOrDefault(tenantCode);
        }
    }

    public interface ITenancyClientConfiguration
    {
        string? TenantConfigurationQueryUrl { get; }
        string? TenantConfigurationQueryAccessKey { get; }
        string? ApplicationTenantArea { get; }
    }

    public class TenancyClientConfiguration : ITenancyClientConfiguration
    {
        public string? TenantConfigurationQueryUrl { get; set; }
        public string? TenantConfigurationQueryAccessKey { get; set; }
        public string? ApplicationTenantArea { get; set; }
    }

    public class MalformedTenantConfigurationException(string message) : Exception(message);
}
