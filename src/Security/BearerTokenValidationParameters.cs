/*
 * Optional overrides for bearer token validation; a null member keeps the library default.
 */
using Microsoft.IdentityModel.Tokens;

namespace TELTATRO.ServiceInfrastructure.Security;

public sealed class BearerTokenValidationParameters
{
    public bool? ValidateIssuer { get; set; }

    public SecurityKey? IssuerSigningKey { get; set; }
}
