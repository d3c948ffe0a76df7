/*
 * Looks up stored users by user type and key: one method records a password-reset request on the
 * matching user and saves it, another returns that single match. A private helper maps each given
 * user's id to the operations the current user may perform on them. It combines the authentication
 * type from a settings snapshot with a licence seat check.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Server.Clients;
using Oblatix.ManicTime.Server.Users.Authentication;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using JetBrains.Annotations;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	[SuppressMessage("Critical Code Smell", "S3877:Exceptions should not be thrown from unexpected methods", Justification = "Singleton")]
	public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task();
		// Both the reset secret and its date must be present, or the call throws before any
		// database read.
		if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || !manicTimeUser.PasswordResetDate.HasValue)
		{
			throw new ArgumentException("ForgetPassword arguments are missing.");
		}

		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
		// SingleOrDefault throws if more than one stored user matches the type and key.
		var user = users.SingleOrDefault();
		// A missing user, or one whose LockSecret is set, yields null rather than an exception.
		if (user == null || !string.IsNullOrEmpty(user.LockSecret))
		{
			return null;
		}

		// The null-forgiving operators rely on the check at the top, and the returned user is
		// whatever SaveAsync gives back.
		var passwordResetUser = user.ForgetPassword(SecretEncoder.Encode(manicTimeUser.PasswordResetSecret!), manicTimeUser.PasswordResetDate!.Value);
		return await _userDatabase.SaveAsync(passwordResetUser, cancellationToken).ConfigureAwait(false);
	}

	public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task();
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
		return users.SingleOrDefault();
	}

	private async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
		// The licence seat check decides whether archived users may be activated.
		var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
		var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
		// ToDictionary throws on duplicate UserId values, and one builder, hence one licence
		// check, serves every user.
		return users.ToDictionary(a => a.UserId, a => usersOperationBuilder.GetUserAllOperations(a));
	}
}
