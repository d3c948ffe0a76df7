/*
 * Refreshes stored users' usernames, display names and emails from Windows account data. The batch
 * method passes each user to the per-user method. That method resolves the account from UserKey as
 * a security identifier, fetches its details with a 30-second limit and saves an updated user only
 * when a field differs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Common;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        [SupportedOSPlatform("windows")]
        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users,
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");
            // Users are handled one after another, so each lookup finishes or times out before the
            // next one starts.
            foreach (var user in users)
            {
                await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        [SupportedOSPlatform("windows")]
        public async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.UpdateNameFromActiveDirectory");
            // With any other authentication type, windowsUser stays null and the method does
            // nothing.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                ? _windowsUserFinder.FindBySecurityId(user.UserKey)
                : null;

            if (windowsUser != null)
            {
                var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
                // A different username always triggers a save. A looked-up name or email triggers
                // one only when it is non-null and differs. Null details or null fields fall back
                // to the stored values in the update below.
                if ((userDetails != null && (userDetails.Name != null && user.DisplayName != userDetails.Name) || (user.Username != windowsUser.Username))
                    || (userDetails != null && userDetails.Email != null && user.Email != userDetails.Email))
                {
                    await _userDatabase.SaveAsync(
                        user.Update(
                            windowsUser.Username,
                            userDetails?.Name ?? user.DisplayName,
                            user.UserKey,
                            userDetails?.Email ?? user.Email
                        ),
                        cancellationToken
                    ).ConfigureAwait(false);
                }
            }
        }
    }
}
