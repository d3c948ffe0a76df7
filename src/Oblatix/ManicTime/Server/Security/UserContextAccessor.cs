using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Gives the user context opened by <see cref="UserContextScopeFactory"/>, else the one the sign-in
/// put on the current request.
/// </summary>
public class UserContextAccessor(IHttpContextAccessor httpContextAccessor) : IAuthorizationTokenAccessor, IUserAccessor
{
    private UserContext Context =>
        UserContextScopeFactory.Current ?? httpContextAccessor.HttpContext?.Items[typeof(UserContext)] as UserContext;

    public AuthorizationToken Token => Context?.Token ?? AuthorizationToken.NotSet;

    public ServerUser User => Context?.User;
}
