namespace TELTATRO.ServiceInfrastructure.Security
{
    public interface IAPIKeyConfig
    {
        /// <summary>
        /// Null or empty turns off the legacy key. With no named keys as well,
        /// AddAPIKeyAuthentication registers nothing.
        /// </summary>
        string APIKey { get; }
        bool DisableAuthorizationRequirement { get; }
    }

    /// <summary>
    /// Extension to <see cref="IAPIKeyConfig"/> that adds support for additional
    /// named API keys. Implementations are picked up automatically by
    /// <c>AddAPIKeyAuthentication</c>; callers do not need to opt in.
    /// </summary>
    public interface INamedAPIKeysConfig
    {
        IReadOnlyList<NamedAPIKey> NamedAPIKeys { get; }
    }
}
