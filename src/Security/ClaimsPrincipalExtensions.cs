/*
 * Returns the value of the first NameIdentifier claim; First throws InvalidOperationException when
 * the principal has no such claim.
 */
using System.Security.Claims;

namespace TELTATRO.ServiceInfrastructure.Security
{
    public static class ClaimsPrincipalExtensions
    {
        public static string GetCurrentUserID(this ClaimsPrincipal user)
        {
            Claim claim = user.Claims.First(p => p.Type == System.Security.Claims.ClaimTypes.NameIdentifier);
            return claim.Value;
        }
    }
}
