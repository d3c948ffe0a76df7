/*
 * Resolves Windows accounts by name or security identifier and reads their display name and email
 * through directory principal contexts. Find and FindBySecurityId both build a WindowsUser via
 * FindByIdentityReference, with this finder's GetUserDetailsAsync as its callback. That lookup
 * runs on the thread pool and tries the machine store before the domain. It logs and swallows
 * failures, including its own cancellation checks, and returns null.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
    [SupportedOSPlatform("windows")]
    public WindowsUser Find(string username)
    {
        // A bare name is qualified with the machine's NetBIOS domain, so alice becomes
        // DOMAIN\alice. Names that already contain a backslash or @ pass through unchanged.
        var usernameToSearch = username.Contains('\\') || username.Contains('@')
            ? username
            : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;

        var ntAccount = new NTAccount(usernameToSearch);
        try
        {
            return FindByIdentityReference(ntAccount.Translate(typeof(SecurityIdentifier)));
        }
        catch (System.SystemException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    public WindowsUser FindBySecurityId(string securityIdentifier)
    {
        // Unlike Find, an invalid SID string throws here instead of returning null.
        return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
    }

    [SupportedOSPlatform("windows")]
    public Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            try
            {
                var contextTypes = new[] { ContextType.Machine, ContextType.Domain };
                foreach (var contextType in contextTypes)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var userDetails = GetUserDetails(securityIdentifier, contextType);

                    cancellationToken.ThrowIfCancellationRequested();

                    // A context whose result has no name falls through to the next one. For
                    // example, a SID unknown to the machine store is then tried against the
                    // domain.
                    if (userDetails?.Name != null)
                        return userDetails;
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }

            return null;
        }, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private UserDetails GetUserDetails(string identity, ContextType contextType)
    {
        try
        {
            using var pc = new PrincipalContext(contextType);
            var userPrincipal = UserPrincipal.FindByIdentity(pc, identity);
            if (userPrincipal != null) return new UserDetails(userPrincipal.DisplayName ?? userPrincipal.Name, userPrincipal.EmailAddress);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    private WindowsUser FindByIdentityReference(IdentityReference identityReference)
    {
        try
        {
            var ntAccount = identityReference.Translate(typeof(NTAccount));
            return new WindowsUser(identityReference.ToString(), ntAccount.Value, GetUserDetailsAsync);
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }
}
