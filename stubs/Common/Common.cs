// Stand-in for the maker's unpublished TELTATRO.Common package: only the members this library calls.

namespace TELTATRO.Common
{
    public class CommandResponse
    {
        public string? Message { get; set; }
        public bool WasSuccessful { get; set; }
        public Exception? Exception { get; set; }

        public static CommandResponse FromError(Exception exception) =>
            new() { Message = exception.Message, WasSuccessful = false, Exception = exception };
    }
}

namespace TELTATRO.Common.Caching
{
    public interface ICache
    {
        T GetOrSet<T>(string cacheKey, Func<T> getItemCallback) where T : class;
    }
}

namespace TELTATRO.Common.ErrorHandling.Exceptions
{
    public class SimpleFriendlyException(string message, string? hint, string? details, Exception? innerException, object? extra)
        : Exception(message, innerException)
    {
        public string? Hint { get; } = hint;
        public string? Details { get; } = details;
        public object? Extra { get; } = extra;
    }
}

namespace TELTATRO.Common.OtherExtensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);
    }
}

namespace TELTATRO.Common.Configuration
{
    /// <summary>
    /// The bearer-token member comes first, so a section that names no type keeps authorization on.
    /// </summary>
    public enum AuthenticationType
    {
        BearerToken,
        APIKey,
        None
    }

    public interface IServiceConfiguration
    {
        string APIKey { get; }
        AuthenticationType AuthenticationType { get; }
        bool DisableAuthorizationRequirement { get; }
    }

    public class ServiceConfiguration : IServiceConfiguration
    {
        public string APIKey { get; set; } = string.Empty;
        public AuthenticationType AuthenticationType { get; set; }
        public bool DisableAuthorizationRequirement { get; set; }
    }
}

namespace TELTATRO.Common.Identity
{
    public class UserInfo
    {
    }
}

namespace TELTATRO.Common.SessionState
{
    using TELTATRO.Common.Identity;
    using TELTATRO.Common.Tenancy;

    public interface IUserSessionState
    {
        Task<string?> GetActiveTenantCode();
        Task<string?> GetActiveDataStoreName();
        Task<string?> GetActiveSecondaryDataStoreName();
        Task<string?> GetUserPropertyValue(string keyName);
        Task SetActiveTenant(Tenant tenant);
        Task SetActiveTenant(string tenantCode);
        Task SetActiveDataStore(DataStoreConfiguration dataStoreConfiguration);
        Task SetActiveDataStore(string dataStoreName);
        Task SetActiveSecondaryDataStore(DataStoreConfiguration secondaryDataStore);
        Task SetActiveSecondaryDataStore(string secondaryDataStoreName);
        Task DeactivateSecondaryDataStore();
        Task SetUserPropertyValue(string keyName, string? value);
        Task DeleteUserProperty(string keyName);
        Task<UserInfo> GetActiveUserInfo();
        Task SetActiveUserInfo(UserInfo userInfo);
    }
}
