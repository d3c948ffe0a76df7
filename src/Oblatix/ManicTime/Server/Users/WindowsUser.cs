/*
 * Represents a Windows account as a user source, keyed by its security identifier string. The
 * account name serves as Username. Detail lookup is handed to an optional callback supplied at
 * construction. GetUserDetailsAsync runs that callback under a linked token that can also expire
 * after a timeout.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
    private readonly Func<string, CancellationToken, Task<UserDetails>> _getUserDetailsBySidAsync;

    public string UserType => "Windows";
    public string UserKey { get; }
    public string Username { get; }
    /// <summary>
    /// A domain is returned only when the name splits into exactly two parts on a backslash. For
    /// example, CORP\alice gives CORP, while alice or a null Username gives null.
    /// </summary>
    public string WindowsDomainAlias => Username?.Split('\\') is [var domain, _] ? domain : null;
    /// <summary>
    /// Throws if UserKey is not a valid SID string. AccountDomainSid is null for SIDs that have no
    /// account domain.
    /// </summary>
    public string WindowsDomainSid => new System.Security.Principal.SecurityIdentifier(UserKey).AccountDomainSid?.Value;

    public WindowsUser(string securityId, string username,
        Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
    {
        UserKey = securityId;
        Username = username;
        _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
    }

    public static WindowsUser Create(System.Security.Principal.WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
    {
        if (windowsIdentity == null) throw new ArgumentNullException(nameof(windowsIdentity));
        if (windowsIdentity.User == null) throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));

        return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
    }

    public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        UserDetails details = null;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A zero or negative timeout sets no time limit and leaves only the caller's token.
        if (timeout > TimeSpan.Zero)
            cts.CancelAfter(timeout);

        // Without a callback, the result is null.
        if (_getUserDetailsBySidAsync != null)
            details = await _getUserDetailsBySidAsync(UserKey, cts.Token);

        return details;
    }
}
