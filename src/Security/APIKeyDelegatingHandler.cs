/*
 * Message handler that sets the X-API-KEY header on each outgoing request when a key is present.
 */
using System.Net.Http;

namespace TELTATRO.ServiceInfrastructure.Security
{
    public sealed class APIKeyDelegatingHandler(string? apiKey) : DelegatingHandler
    {
        private readonly string? _apiKey = apiKey;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!String.IsNullOrEmpty(_apiKey))
            {
                // Removing the header first keeps a single value even if the request already
                // carries one; TryAddWithoutValidation skips header format checks.
                request.Headers.Remove("X-API-KEY");
                request.Headers.TryAddWithoutValidation("X-API-KEY", _apiKey);
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }
}
