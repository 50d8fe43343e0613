using System.Security.Claims;

namespace TELTATRO.ServiceInfrastructure.Security
{
    /// <summary>
    /// A null principal gives null instead of throwing. A principal authenticated without a named
    /// key, including a bearer token user, also gives null.
    /// </summary>
    public static class APIKeyPrincipalExtensions
    {
        /// <summary>
        /// Friendly name of the <see cref="NamedAPIKey"/> that authenticated this
        /// request, or <c>null</c> when it was authenticated by the legacy API key.
        /// </summary>
        public static string? GetAPIKeyName(this ClaimsPrincipal principal) =>
            principal?.FindFirst(APIKeyAuthenticationSetup.APIKeyNameClaimType)?.Value;
    }
}
