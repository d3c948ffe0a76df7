/*
 * Carries out user edits, creation, permission checks and deactivation by loading users from the
 * user database, changing them through ServerUser methods whose return value replaces the local
 * copy, and saving the result. Email changes and deactivation look up the stored user first.
 * Creation and permission checks also ask IsUserCountBelowLicenseLimitAsync whether the license
 * leaves room for another user.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(ChangeUserEmailAsync)}");
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
                .ConfigureAwait(false);
            // SingleOrDefault throws if the id query returns more than one user, and no match
            // becomes a NotFoundException.
            var userToUpdate = users.SingleOrDefault() ?? throw new NotFoundException($"User with id {userId} could not be found.");

            // ManicTime users get the email as the first and third Update argument with null as
            // the fourth. Windows users keep Username, DisplayName and UserKey and get the email
            // as the fourth. Any other type throws UserNotFoundException.
            userToUpdate = userToUpdate.UserType switch
            {
                "ManicTime" => userToUpdate.Update(email, userToUpdate.Name, email, null),
                "Windows" => userToUpdate.Update(userToUpdate.Username,
                    userToUpdate.DisplayName, userToUpdate.UserKey, email),
                _ => throw new UserNotFoundException()
            };
            
            // A user with a stored password is reset with two freshly generated, encoded tokens.
            // Users without a password skip this step.
            if (userToUpdate.Password != null)
            {
                userToUpdate = userToUpdate.ResetPasswordHard(userToUpdate.Password,
                    SecretEncoder.Encode(_tokenGenerator.Generate()),
                    SecretEncoder.Encode(_tokenGenerator.Generate()));
            }

            await _userDatabase.SaveAsync(userToUpdate, cancellationToken: default).ConfigureAwait(false);
            _logger.LogInformation("User updated: {UserId},{UserKey},{Username}",
                userToUpdate.UserId,
                userToUpdate.UserKey,
                userToUpdate.Username);
        }

        public async Task<bool> CheckAllowedOperationAsync(ServerUser user, ServerUserOperation serverUserOperation,
            int currentUserId, CancellationToken cancellationToken)
        {
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            var isUserCountBelowLicenseLimit =
                await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            // The allowed set depends on the authentication type, the acting user's id and whether
            // the license has room for another user.
            var usersOperationBuilder = new UsersAllowedOperationsBuilder(
                new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));

            return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
        }

        public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(CreateUserAsync)}");
            // The cast throws InvalidCastException for any IUserSource that is not a
            // ManicTimeUser.
            var newUser = (ManicTimeUser)manicTimeUser;
            if (string.IsNullOrEmpty(newUser.LockSecret) ||
                string.IsNullOrEmpty(newUser.Username) ||
                !newUser.ValidateEmail())
            {
                throw new ArgumentException("CreateUser arguments are invalid or missing.");
            }

            var lockSecret = SecretEncoder.Encode(newUser.LockSecret);
            // The new user has no password, Windows account or email. Only the encoded lock secret
            // is stored, and originalUserId is fixed at 1.
            var user = ServerUser.CreateNew("ManicTime",
                newUser.UserKey,
                newUser.Username,
                newUser.DisplayName,
                passwordDigest: null,
                passwordSalt: null,
                windowsAccountSid: null, windowsAccountDomain: null,
                lockSecret: lockSecret, originalUserId: 1, email: null);

            // When the license limit is reached, the user is still saved, but archived.
            if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
            {
                user = user.Archive();
            }

            return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser?> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            var users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
                cancellationToken).ConfigureAwait(false);
            // If the type and key match no user, the method returns null instead of throwing.
            var user = users.SingleOrDefault();
            if (user == null)
            {
                return null;
            }

            var modifiedUser = user.Deactivate();
            return await _userDatabase.SaveAsync(modifiedUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
