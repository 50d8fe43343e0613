using Microsoft.AspNetCore.Authentication;

namespace TELTATRO.ServiceInfrastructure.Security
{
    public class APIKeyAuthenticationSchemeOptions : AuthenticationSchemeOptions
    {
        /// <summary>
        /// Null or empty turns off the legacy key, leaving only the named keys.
        /// </summary>
        public string? APIKey { get; set; }

        /// <summary>
        /// Additional API keys, each with a caller name. Populated from the
        /// <c>b3config</c> ApiKeys list when <see cref="INamedAPIKeysConfig"/> is
        /// available. Named keys can match the same paths as the legacy key.
        /// </summary>
        public IReadOnlyList<NamedAPIKey> NamedKeys { get; set; } = [];
    }
}
