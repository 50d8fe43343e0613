/*
 * Authentication handler that never authenticates and never rejects: every call returns NoResult,
 * so the request stays anonymous under this scheme and other schemes or authorization policies
 * decide what happens to it.
 */
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TELTATRO.ServiceInfrastructure.Security
{
    public class PassThroughAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public PassThroughAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
            : base(options, logger, encoder)
        {
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }
    }
}
