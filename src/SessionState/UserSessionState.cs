/*
 * Keeps a user's active tenant, primary and secondary data store and arbitrary properties in
 * cookies of the current HTTP request, reached through IHttpContextAccessor. Getters read the
 * incoming request cookies while setters append response cookies, so a value set during a request
 * is only seen by getters on the next request. Data store names are written under two cookie names
 * each and read back preferring the newer name. Nothing is held in the object itself, so every
 * call depends on an active HttpContext.
 */
using TELTATRO.Common.Identity;
using TELTATRO.Common.SessionState;
using TELTATRO.Common.Tenancy;
using Microsoft.AspNetCore.Http;

namespace TELTATRO.ServiceInfrastructure.SessionState;

public class UserSessionState : IUserSessionState
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public UserSessionState(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }
    public Task<string?> GetActiveTenantCode()
    {
        // Returns null when there is no HttpContext or the cookie is absent.
        return Task.FromResult(_httpContextAccessor.HttpContext?.Request?.Cookies["SelectedTenantCode"]);
    }

    public Task<string?> GetActiveDataStoreName()
    {
        var httpContext = _httpContextAccessor.HttpContext;

        // The == true comparison turns a null from the conditional chain into false and falls
        // through to the older SelectedCatalogName cookie; a request carrying only
        // SelectedCatalogName=Main yields Main.
        if (httpContext?.Request?.Cookies?.ContainsKey("SelectedDataStoreName") == true)
            return Task.FromResult(httpContext.Request.Cookies["SelectedDataStoreName"]);

        return Task.FromResult(httpContext?.Request?.Cookies["SelectedCatalogName"]);
    }

    public Task<string?> GetActiveSecondaryDataStoreName()
    {
        var httpContext = _httpContextAccessor.HttpContext;
        // Returns null when no request cookies are available, so the unconditional accesses below
        // never meet a missing context.
        if(httpContext?.Request?.Cookies == null) { return Task.FromResult<string?>(null);}

        if (httpContext.Request.Cookies.ContainsKey("SelectedSecondaryDataStoreName"))
            return Task.FromResult(httpContext.Request.Cookies["SelectedSecondaryDataStoreName"]);

        return Task.FromResult(httpContext.Request.Cookies.ContainsKey("SelectedSecondaryCatalogName") ? httpContext.Request.Cookies["SelectedSecondaryCatalogName"] : null);
    }

    public Task<string?> GetUserPropertyValue(string keyName)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext?.Request?.Cookies == null) { return Task.FromResult<string?>(null); }
        return Task.FromResult(httpContext.Request.Cookies.ContainsKey(keyName) ? httpContext.Request.Cookies[keyName] : null);
    }

    public Task SetActiveTenant(Tenant tenant)
    {
        return SetActiveTenant(tenant.Code);
    }

    public Task SetActiveTenant(string tenantCode)
    {
        // Requires a current HttpContext; the cookie lives one year from this call and each call
        // renews it. IsEssential lets it be written even when cookie consent has not been given.
        _httpContextAccessor.HttpContext.Response.Cookies.Append("SelectedTenantCode", tenantCode, new CookieOptions
        {
            IsEssential = true, // Ensure the cookie is always sent
            Expires = DateTimeOffset.UtcNow.AddYears(1), // Set the expiration date to 1 year from now
            Secure = true // Optional: Ensure the cookie is only sent over HTTPS
        });
        return Task.CompletedTask;
    }

    public Task SetActiveDataStore(DataStoreConfiguration dataStoreConfiguration)
    {
        return SetActiveDataStore(dataStoreConfiguration.Name);
    }

    public Task SetActiveDataStore(string dataStoreName)
    {
        var httpContext = _httpContextAccessor.HttpContext;

        // save as both "activecatalog/selectedcatalogname" catalog type names and "activendatastorename" typename for compatility with legacy concepts

        httpContext.Response.Cookies.Append("SelectedCatalogName", dataStoreName, new CookieOptions
        {
            IsEssential = true, // Ensure the cookie is always sent
            Expires = DateTimeOffset.UtcNow.AddYears(1), // Set the expiration date to 1 year from now
            Secure = true // Optional: Ensure the cookie is only sent over HTTPS
        });

        // Both cookies get the same value so readers of either name agree; GetActiveDataStoreName
        // prefers this one.
        httpContext.Response.Cookies.Append("SelectedDataStoreName", dataStoreName, new CookieOptions
        {
            IsEssential = true, // Ensure the cookie is always sent
            Expires = DateTimeOffset.UtcNow.AddYears(1), // Set the expiration date to 1 year from now
            Secure = true // Optional: Ensure the cookie is only sent over HTTPS
        });

        return Task.CompletedTask;
    }
    public Task SetActiveSecondaryDataStore(DataStoreConfiguration secondaryDataStore)
    {
        return SetActiveSecondaryDataStore(secondaryDataStore.Name);
    }

    public Task SetActiveSecondaryDataStore(string secondaryDataStoreName)
    {
        var httpContext = _httpContextAccessor.HttpContext;

        // Unlike the tenant and primary data store cookies these are not marked IsEssential, so a
        // cookie policy that requires consent can suppress them until consent is given.
        httpContext.Response.Cookies.Append("SelectedSecondaryCatalogName", secondaryDataStoreName, new CookieOptions
        {

            Expires = DateTimeOffset.UtcNow.AddYears(1), // Set the expiration date to 1 year from now
            Secure = true // Optional: Ensure the cookie is only sent over HTTPS
        });

        httpContext.Response.Cookies.Append("SelectedSecondaryDataStoreName", secondaryDataStoreName, new CookieOptions
        {

            Expires = DateTimeOffset.UtcNow.AddYears(1), // Set the expiration date to 1 year from now
            Secure = true // Optional: Ensure the cookie is only sent over HTTPS
        });

        return Task.CompletedTask;
    }

    public async Task DeactivateSecondaryDataStore()
    {
        // Returns early without a request so DeleteUserProperty, which dereferences the context
        // directly, is not reached; both secondary names are removed so neither fallback in
        // GetActiveSecondaryDataStoreName finds a value.
        if (_httpContextAccessor.HttpContext?.Request?.Cookies == null) { return; }

        await DeleteUserProperty("SelectedSecondaryCatalogName");
        await DeleteUserProperty("SelectedSecondaryDataStoreName");

    }

    public Task SetUserPropertyValue(string keyName, string? value)
    {
        // Any key may be written; it can later be read by GetUserPropertyValue or removed by
        // DeleteUserProperty, and it is not marked essential.
        _httpContextAccessor.HttpContext.Response.Cookies.Append(keyName, value, new CookieOptions
        {
            Expires = DateTimeOffset.UtcNow.AddYears(1), // Set the expiration date to 1 year from now
            Secure = true // Optional: Ensure the cookie is only sent over HTTPS
        });
        return Task.CompletedTask;
    }

    public Task DeleteUserProperty(string keyName)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        // A delete cookie is only emitted when the incoming request carries the key, so deleting
        // an absent property leaves the response unchanged.
        if (httpContext.Request.Cookies.ContainsKey(keyName))
        {
            httpContext.Response.Cookies.Delete(keyName);
        }
        return Task.CompletedTask;
    }

    public Task<UserInfo> GetActiveUserInfo()
    {
        // Neither user-info member is supported; callers get NotSupportedException on every call.
        throw new NotSupportedException();
    }

    public Task SetActiveUserInfo(UserInfo userInfo)
    {
        throw new NotSupportedException();
    }
}
