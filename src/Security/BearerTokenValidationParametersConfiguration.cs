/*
 * Configuration shape holding an issuer validation flag and a symmetric signing key as a plain
 * string.
 */
using Microsoft.IdentityModel.Tokens;

namespace TELTATRO.ServiceInfrastructure.Security
{
    internal sealed class BearerTokenValidationParametersConfiguration
    {
        public bool? ValidateIssuer { get; set; }

        public string? IssuerSymmetricSigningKey { get; set; }
    }
}
