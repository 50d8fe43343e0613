/*
 * Name of the header that the API key handler and the policy scheme read the key from.
 */
namespace TELTATRO.ServiceInfrastructure.Security
{
    internal static class AuthConstants
    {
        public const string APIKeyHeaderName = "X-API-KEY";
    }
}
