/*
 * Authenticates every request unconditionally: whichever scheme name it is registered under, it
 * builds a principal carrying a single name claim and returns success, so no credentials are ever
 * read.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Encodings.Web;

namespace TELTATRO.ServiceInfrastructure.Security;

/// <summary>
/// Handler that always allows anonymous access for both Bearer and AllowAnonymous schemes
/// </summary>
public class AllowAnonymousAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public AllowAnonymousAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder) : base(options, logger, encoder)
    {
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var claims = new[]
        {
new Claim(ClaimTypes.Name, "AnonymousUser")            
        };

        // Passing the scheme name as the authentication type makes IsAuthenticated true, so
        // policies that require an authenticated user pass.
        var identity = new ClaimsIdentity(claims, Scheme.Name);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, Scheme.Name);

        return Task.FromResult(AuthenticateResult.Success(ticket));
    }
}
