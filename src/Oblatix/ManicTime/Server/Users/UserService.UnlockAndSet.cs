/*
 * Loads one user from the user database, either by user type and key or by id, applies a single
 * change through a method on the returned ServerUser, and saves the result back, timing each call
 * with a profiler scope. The password reset and unlock paths hash the new password and pass the
 * token and cookie secret through SecretEncoder before handing them to the user object. Unlock
 * also requires the supplied lock secret to match the stored one after decoding. A missing user
 * yields null, except in the mail-error setter, which throws.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService {

    /// <summary>
    /// Fails fast with ArgumentException when the password, token or cookie secret is null or
    /// empty, before any database read.
    /// </summary>
    public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken) {

        // The using declaration disposes the profiler at method exit, so the timing covers both
        // the lookup and the save.
        using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordHardAsync)}");

        if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret)) {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
        // SingleOrDefault gives null when nothing matches and throws if the query returns more
        // than one user.
        var user = users.SingleOrDefault();
        if (user == null) {
            return null;
        }

        // Only the password goes through the hasher; the token and cookie secret are encoded with
        // SecretEncoder instead.
        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = SecretEncoder.Encode(manicTimeUser.Token);
        var cookie = SecretEncoder.Encode(manicTimeUser.CookieSecret);

        // The result is assigned back, so what gets saved is whatever ResetPasswordHard returns.
        user = user.ResetPasswordHard(passwordHash, token, cookie);
        return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken) {

        using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(UnlockUserAsync)}");

        // The cast throws InvalidCastException when the source is not a ManicTimeUser, before the
        // argument checks run.
        ManicTimeUser manicTimeUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret)) {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
        var foundUser = users.SingleOrDefault();
        // An unknown user, a user with no stored lock secret and a decoded secret that differs
        // from the supplied one (ordinal string comparison) all return null alike, so callers
        // cannot tell these cases apart.
        if (foundUser == null || foundUser.LockSecret == null || SecretEncoder.Decode(foundUser.LockSecret) != manicTimeUser.LockSecret) {
            return null;
        }

        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = SecretEncoder.Encode(manicTimeUser.Token);
        var cookie = SecretEncoder.Encode(manicTimeUser.CookieSecret);

        foundUser = foundUser.Unlock(passwordHash, token, cookie);
        return await _userDatabase.SaveAsync(foundUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken) {

        using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(SetMailErrorAsync)}");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
        var user = users.SingleOrDefault();
        if (user == null) {
            throw new ArgumentException($"User with id {userId} could not be found.");
        }

        // A mail error can only be recorded for ManicTime users that still hold a lock secret; any
        // other user raises InvalidOperationException.
        if (user.UserType != "ManicTime") {
            throw new InvalidOperationException("Invalid user type");
        }

        if (string.IsNullOrEmpty(user.LockSecret)) {
            throw new InvalidOperationException("Invalid user active status.");
        }

        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken) {

        using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(SetPrimaryTeamAsync)}");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false);
        var user = users.SingleOrDefault();
        // Unlike SetMailErrorAsync, a missing id returns null here instead of throwing.
        if (user == null) {
            return null;
        }

        // A null primaryTeamId is passed straight to SetPrimaryTeamId.
        user = user.SetPrimaryTeamId(primaryTeamId);
        return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }
}
