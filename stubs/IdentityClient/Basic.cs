// Stand-in for the maker's unpublished TELTATRO.IdentityClient.Basic package.

using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace TELTATRO.IdentityClient.Basic.Configuration
{
    public interface IBasicAuthConfiguration
    {
        string? Authority { get; }
    }

    public class BasicAuthConfiguration : IBasicAuthConfiguration
    {
        public string? Authority { get; set; }
    }
}

namespace TELTATRO.IdentityClient.Basic.Infrastructure
{
    public class HasScopeOrRoleRequirement(string scopeOrRole) : IAuthorizationRequirement
    {
        public string ScopeOrRole { get; } = scopeOrRole;
    }

    /// <summary>
    /// Succeeds when the user holds the required name in a space-separated "scope" claim or as a role.
    /// </summary>
    public class HasScopeOrRoleHandlerBasic : AuthorizationHandler<HasScopeOrRoleRequirement>
    {
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, HasScopeOrRoleRequirement requirement)
        {
            bool hasScope = context.User.FindAll("scope")
                .SelectMany(c => c.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Contains(requirement.ScopeOrRole);
            if (hasScope || context.User.IsInRole(requirement.ScopeOrRole))
            {
                context.Succeed(requirement);
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Policies held by AuthorizationOptions come back as they are; any other name asks for an
    /// authenticated user with that scope or role.
    /// </summary>
    public class AuthorizationPolicyProvider(IOptions<AuthorizationOptions> options) : DefaultAuthorizationPolicyProvider(options)
    {
        public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
        {
            return await base.GetPolicyAsync(policyName)
                ?? new AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .AddRequirements(new HasScopeOrRoleRequirement(policyName))
                    .Build();
        }
    }
}
