using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The user, token and settings scope that code runs for.
/// </summary>
public class UserContext(ServerUser user, AuthorizationToken token, SettingsScope scope)
{
    public ServerUser User { get; } = user;
    public AuthorizationToken Token { get; } = token;
    public SettingsScope Scope { get; } = scope;
}

public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext userContext);
}

/// <summary>
/// Runs the code inside the returned scope as the given user; disposing it restores the previous
/// context.
/// </summary>
public class UserContextScopeFactory : IUserContextScopeFactory
{
    private static readonly AsyncLocal<UserContext> CurrentContext = new();

    public static UserContext Current => CurrentContext.Value;

    public IDisposable Create(UserContext userContext)
    {
        var previous = CurrentContext.Value;
        CurrentContext.Value = userContext;
        return System.Reactive.Disposables.Disposable.Create(() => CurrentContext.Value = previous);
    }
}
