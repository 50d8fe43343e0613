using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Encodings.Web;

namespace TELTATRO.ServiceInfrastructure.Security
{
    /// <summary>
    /// Stands in for "Bearer" on services that use only API keys. It always returns NoResult, so
    /// policies naming Bearer fall through to APIKey rather than rejecting the request.
    /// </summary>
    internal sealed class NoResultBearerAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public NoResultBearerAuthenticationHandler(
            IOptionsMonitor<AuthenticationSchemeOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder)
            : base(options, logger, encoder)
        {
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }
    }
}
