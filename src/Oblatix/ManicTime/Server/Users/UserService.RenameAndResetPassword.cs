/*
 * Resolves clashing usernames and resets user passwords against the user database.
 * RenameDuplicateUsernames groups users whose username has not been changed, ignoring case, and
 * keeps one user per group while saving the others under new names. ResetPasswordAsync accepts a
 * new password only when the supplied reset value equals the hash string of the secret stored for
 * that user.
 */
using Oblatix.ManicTime.Server.Users.WindowsUsers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using (Profiler.Task($"{nameof(UserService)}.{nameof(RenameDuplicateUsernames)}"))
        {
            var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

            var usernames = users
                .Where(u => u.IsUsernameChanged == false)
                .GroupBy(p => p.Username, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(grp => grp.Key, grp => grp.ToArray())
                .Where(x => x.Value.Length > 1);

            foreach (var (username, dbUsers) in usernames)
            {
                // Under Windows authentication the clashing name is looked up as a Windows
                // account, so the database user whose domain alias and SID match that account
                // keeps the name; otherwise the group's first user keeps it.
                var windowsUser = _globalAppSettings.GetSnapshot(async: false).AuthenticationType() == "Windows"
                    ? _windowsUserFinder.Find(username)
                    : null;

                var activeUser = windowsUser != null
                    ? dbUsers.SingleOrDefault(u => u.WindowsDomainAlias == windowsUser.WindowsDomainAlias && u.WindowsDomainSid == windowsUser.WindowsDomainSid)
                      ?? dbUsers[0]
                    : dbUsers[0];

                var index = 0;
                foreach (var user in dbUsers.Where(u => u.UserId != activeUser.UserId))
                {
                    // The index rises only after each save, so the first renamed user gets no
                    // number. For example, for "jo", "Jo" and "JO" with "jo" kept, "Jo" becomes
                    // "Jo_old" and "JO" becomes "JO_old1".
                    var newUsername = user.Username + "_old" + (index == 0 ? "" : index.ToString());

                    // The reset secret is cleared on each renamed user.
                    await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey, passwordResetSecret: null), cancellationToken).ConfigureAwait(false);

                    ++index;

                    ApplicationLog.WriteInfo(
                        $"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
                }
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        using (Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordAsync)}"))
        {
            // All four values are required, because the token and cookie secret are stored along
            // with the new password hash.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || string.IsNullOrEmpty(manicTimeUser.Password) ||
                string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                throw new ArgumentException("ResetPassword arguments are missing.");

            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                .ConfigureAwait(false);

            var user = users.SingleOrDefault();
            // Returns null when no user matches or the user has no pending reset secret.
            if (user is not { PasswordResetSecret: not null })
                return null;
            if (user.PasswordResetSecret.AsHashString() != manicTimeUser.PasswordResetSecret)
                return null;

            var password = _passwordHasher.HashPassword(manicTimeUser.Password);
            // The token and cookie secret arrive as hex strings and are stored as bytes.
            var token = manicTimeUser.Token.FromHexString();
            var cookieSecret = manicTimeUser.CookieSecret.FromHexString();

            var modifiedUser = user.ResetPassword(password, token, cookieSecret);

            return await _userDatabase.SaveAsync(modifiedUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
