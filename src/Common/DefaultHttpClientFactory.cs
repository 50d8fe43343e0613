/*
 * Implements IHttpClientFactory by ignoring the name and returning a new HttpClient on each call.
 */
using System.Net.Http;

namespace TELTATRO.ServiceInfrastructure.Common
{
    public sealed class DefaultHttpClientFactory : IHttpClientFactory
    {
        public HttpClient CreateClient(string name)
        { return new HttpClient(); }
    }
}
