/*
 * Finds or creates the server user matching a user source's type and key, and locks a user with an
 * encoded secret. GetOrCreateUsersAsync feeds each source through GetOrCreateUserAsync in turn.
 * That method holds a lock keyed by the formatted type and key for its whole run, so the lookup,
 * create and save happen while it is held. A new user is archived before saving when
 * IsUserCountBelowLicenseLimitAsync reports no free seat. LockUserAsync loads the matching user,
 * applies Lock and saves it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Maintenance.Licensing;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// Service for handling user related operations.
    /// </summary>
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Gets an existing user based on the given <paramref name="userSource"/>, or creates when it doesn't exist.
        /// </summary>
        /// <param name="userSource">The user source data where information is gathered from.</param>
        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource,
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetOrCreateUserAsync");

            // The lock is released when the method returns or throws, because the using
            // declaration lasts to the end of the method.
            using var __ = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken)
                .ConfigureAwait(false);

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken)
                .ConfigureAwait(false);
            // SingleOrDefault throws if more than one stored user matches the same type and key.
            var existingUser = users.SingleOrDefault();
            if (existingUser == null)
            {
                // The check is on the exact type, so a source whose runtime type is a subclass of
                // ManicTimeUser still reaches the create path.
                if (userSource.GetType() == typeof(ManicTimeUser))
                    throw new UserNotFoundException();

                using (Profiler.Task("CreateUser"))
                {
                    // If no details are returned, the user gets an empty name and a null email.
                    var details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                    existingUser = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "",
                        details?.Name ?? "", details?.Email, null, null, null, null, 0, null);

                    // The new user is not saved yet, so it is not counted. With 5 seats and 5
                    // active users, 5 < 5 is false and the user is stored archived.
                    if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
                        existingUser = existingUser.Archive();

                    existingUser = await _userDatabase.SaveAsync(existingUser, cancellationToken).ConfigureAwait(false);
                    return new GetOrCreateUserResult(existingUser, false);
                }
            }

            // A null source username is compared as "". The user is only re-saved when the stored
            // username differs, and name and key are kept.
            if (existingUser.Username != (userSource.Username ?? ""))
            {
                existingUser = await _userDatabase.SaveAsync(
                        existingUser.Update(userSource.Username ?? "", existingUser.Name, existingUser.UserKey, null), cancellationToken)
                    .ConfigureAwait(false);
            }

            // The flag is true for an existing user and false on the create path.
            return new GetOrCreateUserResult(existingUser, true);
        }

        /// <summary>
        /// Gets multiple users, or creates when it doesn't exist.
        /// </summary>
        /// <param name="userSources">The user sources that has information user from.</param>
        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources,
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");
         
            var createdUsers = new List<ServerUser>();
            // Sources are handled one after another, in input order. Each call takes its own
            // per-key lock.
            foreach (var userSource in userSources)
            {
                var user = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
                createdUsers.Add(user.ServerUser);
            }

            return createdUsers.ToArray();
        }

        /// <summary>
        /// Returns true when user count in database is below license limit.
        /// </summary>
        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
        {
            var licenseInfo = _licenseReader.CreateLicenseStatus();
            var users = await  _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
            // With no license status the limit is 1, so only an empty set of active users passes.
            // Archived users are excluded from the count.
            return users.Length < (licenseInfo?.Details.SeatCount ?? 1);
        }

        /// <summary>
        /// Locks user using given secret.
        /// </summary>
        public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.LockUserAsync");
         
            // A direct cast, so a source of any other type throws InvalidCastException.
            var manicTimeUser = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
                throw new ArgumentException("LockUser arguments are missing.");

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
            var serverUser = users.SingleOrDefault();
            // A missing user yields null rather than an exception.
            if (serverUser == null)
                return null;

            var lockedUser = serverUser.Lock(SecretEncoder.Encode(manicTimeUser.LockSecret));
            return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
        }
    }

}
