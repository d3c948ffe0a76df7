using Microsoft.AspNetCore.Authentication;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Challenges (401) an anonymous caller of a UI request that needs a signed-in user.
/// </summary>
public class UiRequestAuthenticationMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        if (context.GetEndpoint()?.Metadata.GetMetadata<UiRequestAttribute>()?.Access == UiRequestAccess.Authenticated &&
            context.User.Identity?.IsAuthenticated != true)
            await context.ChallengeAsync();
        else
            await next(context);
    }
}
