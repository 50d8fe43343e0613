/*
 * Authenticates requests that carry the X-API-KEY header, checking the key against a legacy key
 * and a list of named keys and producing an API_USER principal on a match. Every path that does
 * not match returns NoResult rather than Fail, so the request is left to other schemes or is
 * turned away later by authorization. A named-key match also adds the key's name as a claim, which
 * GetAPIKeyName reads back.
 */
using TELTATRO.Common.Logging;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;

namespace TELTATRO.ServiceInfrastructure.Security
{
    public class APIKeyAuthenticationHandler : AuthenticationHandler<APIKeyAuthenticationSchemeOptions>
    {
        private readonly IErrorLogger _errorLogger;

        public APIKeyAuthenticationHandler(
            IOptionsMonitor<APIKeyAuthenticationSchemeOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            IErrorLogger errorLogger)
            : base(options, logger, encoder)
        {
            _errorLogger = errorLogger;
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string? path = Request.Path.Value;
            // Named keys with a blank name or an empty key are dropped here, so they can never
            // authenticate; the null-forgiving k.Key! and matchedKey.Name! below rely on this
            // filter.
            List<NamedAPIKey> namedKeys =
                Options.NamedKeys.Where(k => !string.IsNullOrWhiteSpace(k.Name) && !string.IsNullOrEmpty(k.Key)).ToList();

            if (String.IsNullOrEmpty(Options.APIKey) && namedKeys.Count == 0)
            {
                // Server has no API key configured — declare NoResult so that
                // downstream schemes (e.g. IdentityModel Basic for user tokens) can handle the request.
                _errorLogger.AddWarningToErrorLog($"[APIKeyAuth] NoResult: Server API key is not configured. Path={path}");
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            // Read the key from the request header
            if (!Request.Headers.TryGetValue(AuthConstants.APIKeyHeaderName, out var suppliedAPIKeyFromHeader))
            {
                Logger.LogDebug("[APIKeyAuth] NoResult: No {Header} header present. Path={Path}", AuthConstants.APIKeyHeaderName, path);
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            // If the header is sent more than once, only its first value is checked, and a
            // whitespace-only value counts as no key.
            var suppliedAPIKey = suppliedAPIKeyFromHeader.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(suppliedAPIKey))
            {
                Logger.LogDebug("[APIKeyAuth] NoResult: {Header} header is empty. Path={Path}", AuthConstants.APIKeyHeaderName, path);
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            // Accept the supplied key when it matches any configured named key or
            // the legacy APIKey property. Constant-time comparison to prevent
            // timing attacks; lengths are allowed to differ (no leading-character leak).
            NamedAPIKey? matchedKey = namedKeys.FirstOrDefault(k => KeysMatch(suppliedAPIKey, k.Key!));
            // Both checks always run. If duplicate named keys exist, the first one in list order
            // wins, and a key that matches both a named key and the legacy key is reported under
            // the named key.
            bool matchesLegacyKey = !string.IsNullOrEmpty(Options.APIKey) && KeysMatch(suppliedAPIKey, Options.APIKey);

            // Only the supplied key's length is logged, never the key itself.
            if (matchedKey == null && !matchesLegacyKey)
            {
                _errorLogger.AddWarningToErrorLog($"[APIKeyAuth] NoResult: API key mismatch. Path={path}, SuppliedKeyLength={suppliedAPIKey.Length}");
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            // Build claims with the API User
            var claims = new List<Claim>
            {
                new(ClaimTypes.Name, "API_USER")
            };
            // A legacy-key match adds no name claim, so GetAPIKeyName returns null for it.
            if (matchedKey != null)
            {
                claims.Add(new Claim(APIKeyAuthenticationSetup.APIKeyNameClaimType, matchedKey.Name!));
            }
            // Giving ClaimsIdentity an authentication type makes IsAuthenticated true, which
            // RequireAuthenticatedUser policies check.
            var identity = new ClaimsIdentity(claims, Scheme.Name);
            var principal = new ClaimsPrincipal(identity);
            var ticket = new AuthenticationTicket(principal, Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(ticket));
        }

        /// <summary>
        /// The comparison works on UTF-8 bytes. FixedTimeEquals returns false when the lengths
        /// differ, and otherwise compares every byte: "abc" and "abd" are both 3 bytes, and all 3
        /// are compared.
        /// </summary>
        private static bool KeysMatch(string supplied, string expected)
        {
            byte[] suppliedBytes = Encoding.UTF8.GetBytes(supplied);
            byte[] expectedBytes = Encoding.UTF8.GetBytes(expected);
            return CryptographicOperations.FixedTimeEquals(suppliedBytes, expectedBytes);
        }
    }
}
