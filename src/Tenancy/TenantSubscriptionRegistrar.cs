using System.Collections.Concurrent;

using TELTATRO.Common.Logging;
using TELTATRO.Common.Tenancy;

namespace TELTATRO.ServiceInfrastructure.Tenancy;
/// <summary>
/// Lazily registers bus subscribers for tenants that appear in the catalog,
/// and re-registers when the catalog is reloaded.
/// </summary>
/// <remarks>
/// <para>
/// Subscriptions used to be a single startup-time snapshot of
/// <c>ITenantCatalog.GetTenantCodes()</c>. With the multi-tenant write entry path
/// (<see cref="ITenantCatalog.EnsureActive"/>), tenancy-changes notifications
/// and on-demand reloads, tenants can become visible to the catalog after
/// startup, at which point their subscribers were never registered.
/// </para>
/// <para>
/// Subscriber registration is keyed by tenant code via the existing
/// <see cref="Saga.SubscribeSagaWorkflowsInAssembly"/> overload, so calling
/// this registrar repeatedly is safe.
/// </para>
/// </remarks>
public sealed class TenantSubscriptionRegistrar
{
    private readonly ITenantCatalog _catalog;
    private readonly Action<string> _registerSubscribersForTenant;
    private readonly IErrorLogger _errorLogger;
    /// <summary>
    /// Used as a concurrent set; the byte value is never read. The case-insensitive comparer means
    /// "acme" and "ACME" count as the same tenant.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _scanned =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A SemaphoreSlim rather than a lock because the wait is awaited; with a count of 1 it lets
    /// one registration pass run at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <param name="catalog">Tenant catalog. Must not be null.</param>
    /// <param name="registerSubscribersForTenant">
    /// Per-tenant subscriber registration callback. Must not be null.
    /// Typically <c>tenantCode => Saga.SubscribeSagaWorkflowsInAssembly(tenantCode, handlerAssembly)</c>.
    /// </param>
    public TenantSubscriptionRegistrar(
        ITenantCatalog catalog,
        Action<string> registerSubscribersForTenant, IErrorLogger errorLogger)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _registerSubscribersForTenant = registerSubscribersForTenant
            ?? throw new ArgumentNullException(nameof(registerSubscribersForTenant));
        _errorLogger = errorLogger ?? throw new ArgumentNullException(nameof(errorLogger));
    }

    // --- Public API ---
    /// <summary>
    /// Tenant codes that have already been registered. Diagnostic only — not a
    /// dedup signal. Returns a snapshot.
    /// </summary>
    public IReadOnlyCollection<string> RegisteredTenantCodes
        => _scanned.Keys.ToArray();

    /// <summary>
    /// Registers subscribers for any tenant in <paramref name="tenantCodes"/>
    /// not already registered. Idempotent per tenant code; safe under
    /// concurrent calls.
    /// </summary>
    public async Task EnsureRegistered(
        IEnumerable<string> tenantCodes,
        CancellationToken cancellationToken = default)
    {
        if (tenantCodes == null)
        {
            throw new ArgumentNullException(nameof(tenantCodes));
        }

        // The filter runs outside the gate, so a call whose codes are all registered, null or
        // whitespace returns without waiting. Distinct uses the same comparer as _scanned.
        var candidates = tenantCodes
            .Where(c => !string.IsNullOrWhiteSpace(c) && !_scanned.ContainsKey(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (candidates.Count == 0)
        {
            return;
        }

        // Throws OperationCanceledException if cancelled while waiting. Another caller may have
        // registered a candidate since the filter ran, hence the second check below.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            foreach (var code in candidates)
            {
                // Cancellation is checked per code. Codes already handled stay marked, and the
                // rest are picked up by a later call.
                cancellationToken.ThrowIfCancellationRequested();

                if (_scanned.ContainsKey(code))
                {
                    continue;
                }
                try
                {
                    // The code is marked only after the callback returns. A throwing callback
                    // leaves it unmarked, so a later call retries it, and the loop moves on to the
                    // next code.
                    _registerSubscribersForTenant(code);
                    _scanned.TryAdd(code, 0);
                }
                catch (Exception ex)
                {
                    _errorLogger.AddToErrorLog(
                        ex,
                        LogMetaData.Create(tenantCode: code));
                }
            }

            return;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Force-refresh the catalog from its source then register the new tenant.
    /// No-op if already registered.
    /// </summary>
    public async Task ReloadAndEnsure(string tenantCode)
    {
        if (string.IsNullOrWhiteSpace(tenantCode))
        {
            return;
        }

        // Fast path. An already registered code skips the catalog lookup and the gate.
        if (_scanned.ContainsKey(tenantCode))
        {
            return; // already registered, skip reload
        }

        // Reload the tenant from its source of truth. Look it up by exact code [only!]
        // (not by host - service bus messages about new teanants rarely specify host);
        var tenant = await _catalog
            .GetTenantByCode(tenantCode)
            .ConfigureAwait(false);

        if (tenant == null)
        {
            return;
        }

        // Registers under the catalog's own Code rather than the caller's string, so the callback
        // gets the catalog's casing.
        string resolvedCode = tenant.Code;

        // Unlike EnsureRegistered, this catches nothing. A throwing callback propagates to the
        // caller and leaves the code unmarked; the finally still releases the gate.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_scanned.ContainsKey(resolvedCode))
            {
                return;
            }

            _registerSubscribersForTenant(resolvedCode);
            _scanned.TryAdd(resolvedCode, 0);
        }
        finally
        {
            _gate.Release();
        }

    }
}
