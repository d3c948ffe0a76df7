using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Checks the Basic credentials against the user database; locked, archived and deleted users
/// cannot sign in. The user context (user and the operations of their server roles) is kept on
/// the request.
/// </summary>
public class BasicAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IUserDatabase userDatabase,
    ServerRoleDatabase serverRoleDatabase,
    PasswordHasher passwordHasher) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing header or another scheme gives NoResult, not Fail. Only a Basic header that
        // does not check out fails.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) ||
            !"Basic".Equals(header.Scheme, StringComparison.OrdinalIgnoreCase))
            return AuthenticateResult.NoResult();

        string[] credentials;
        try
        {
            // Splits at the first colon only, so a password may contain colons. A missing
            // parameter decodes to "" and then fails the length check.
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter ?? "")).Split(':', 2);
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("Malformed credentials.");
        }

        if (credentials.Length != 2)
            return AuthenticateResult.Fail("Malformed credentials.");

        // The name is lower-cased before lookup, so the stored keys must be lower case to match.
        // Archived users are left out.
        var query = UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", credentials[0].ToLowerInvariant()) with { IncludeArchived = false };
        // Users with a LockSecret or no password never match. SingleOrDefault throws if two users
        // match the same name and password.
        var user = (await userDatabase.GetAsync(query, Context.RequestAborted))
            .SingleOrDefault(a => a.LockSecret == null && a.Password != null && passwordHasher.VerifyPassword(a.Password, credentials[1]));
        if (user == null)
            return AuthenticateResult.Fail("Invalid user name or password.");

        // Roles are read on every request, so a role change applies from the next request.
        var token = await serverRoleDatabase.CreateTokenAsync(user.UserId, Context.RequestAborted);
        // Kept in the request items with the UserContext type as key.
        Context.Items[typeof(UserContext)] = new UserContext(user, token, SettingsScopes.User(user.UserId));
        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)], Scheme.Name);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // Set before the base call, which sets the 401 status. The realm tells clients to offer
        // Basic credentials.
        Response.Headers.WWWAuthenticate = "Basic realm=\"server\"";
        return base.HandleChallengeAsync(properties);
    }
}
