using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Sign-in with the user name and password of a user in the user database (HTTP Basic).
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    public const string Scheme = "ManicTime";

    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<BasicAuthenticationHandler>();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
        builder.RegisterType<UserContextAccessor>().As<IAuthorizationTokenAccessor>().As<IUserAccessor>().SingleInstance();
    }
}
