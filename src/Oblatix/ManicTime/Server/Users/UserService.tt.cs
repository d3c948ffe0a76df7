using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.RequestAuthentication.Lockdown;
using Oblatix.ManicTime.Server.RequestThrottling;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Data.SqlClient;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{

	public Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
	{
		return UpdateUserProperty(manicTimeUser.Username, user =>
		{
			// The password hash is salted with the username, so the same reset value yields a
			// different hash per user.
			var password = Passwords.CreateNewPasswordHash(EMPTY_PASSWORD_RESET, user.Username);

			return new UserUpdateRecord(password, empty, empty, empty, empty, empty, empty, empty, empty);
		}, cancellationToken);
	}

	public Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
	{
		return UpdateUserProperty(manicTimeUser.Username, user =>
		{
			// Locking on ResetDate serializes token creation, so concurrent resets for any user do
			// not interleave while the expiry time and token are built.
			lock (ResetDate)
			{
				var time = DateTimeOffset.Now;
				// The token expires one day after creation, measured in server local time with its
				// offset, and carries a fresh 32-character hex id so each reset produces a
				// distinct secret.
				var token = new PasswordReset(time.AddDays(1), Guid.NewGuid().ToString("N"));
				var passwordResetSecret = JsonTokens.GetSecretJwtString(token);

				return new UserUpdateRecord(empty, empty, empty, empty, empty, empty, empty, empty, passwordResetSecret);
			}
		}, cancellationToken);
	}

	public Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
	{
		return UpdateUserProperty(manicTimeUser.Username, user =>
		{
			// Unlike ResetPasswordAsync, this replaces the stored password as well as issuing a
			// reset token, so the old password stops working immediately.
			var password = Passwords.CreateNewPasswordHash(EMPTY_PASSWORD_RESET, user.Username);

			lock (ResetDate)
			{
				// Token valid for 1 day
				var time = DateTimeOffset.Now;
				var token = new PasswordReset(time.AddDays(1), Guid.NewGuid().ToString("N"));
				var passwordResetSecret = JsonTokens.GetSecretJwtString(token);

				return new UserUpdateRecord(password, empty, empty, empty, empty, empty, empty, empty, passwordResetSecret);
			}
		}, cancellationToken);
	}

	public Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
	{
		return UpdateUserProperty(userId, _ => new UserUpdateRecord(empty, empty, empty, empty, empty, email, empty, empty, empty), cancellationToken);
	}

	public Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
	{
		return RemoveAllResetPasswordsOfPasswordUsersAsync(cancellationToken);
	}

	public Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
	{
		// Mail errors are written without the cache update used by ChangeUserEmailAsync.
		return UpdateUserPropertyNoCache(userId, _ => new UserUpdateRecord(empty, mailError, empty, empty, empty, empty, empty, empty, empty), cancellationToken);
	}

	[SupportedOSPlatform("windows")]
	private Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
	{
		string displayName;

		var principalContext = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain);
		var principal = System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity(principalContext, user.Username);

		// Falls back to the username when the directory has no matching principal or its display
		// name is null or empty.
		displayName = principal?.DisplayName?.NullIfEmpty() ?? user.Username;

		return UpdateUserPropertyNoCache(user.UserId, _ => new UserUpdateRecord(empty, empty, empty, empty, empty, empty, empty, displayName, empty), cancellationToken);
	}

	private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
	{
		// Timelines are deleted before custom work hours; both are keyed only by user id, so the
		// user's own record is left in place.
		await DeleteUserTimelinesAsync(user.UserId, cancellationToken);
		await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken);
	}

	private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
	{
		using var cm = ConnectionPairSource.Connections.WriteCommand(@"delete from CustomWorkHours where UserId = @userId;", true);
		cm.Parameters.AddWithValue("@userId", userId);
		await ConnectionPairSource.Connections.ExecuteWriteCommandAsync(cm, cancellationToken);
	}

	private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
	{
		const int bulkSize = 200;
		// Rows are copied into a table variable first and then deleted by matching ClientId,
		// UserId and LocalDay, so one pass removes at most @bulkSize rows.
		using var cm = ConnectionPairSource.Connections.WriteCommand("""
		DECLARE @First10Rows TABLE (
			ClientId UNIQUEIDENTIFIER,
			UserId INT,
			LocalDay DATETIME,
			LastSyncId UNIQUEIDENTIFIER,
			LastSyncDate DATETIME2(7),
			LastActiveDateAndDuration DATETIME
		);

		INSERT INTO @First10Rows (ClientId, UserId, LocalDay, LastSyncId, LastSyncDate, LastActiveDateAndDuration)
		SELECT top(@bulkSize) ClientId, UserId, LocalDay, LastSyncId, LastSyncDate, LastActiveDateAndDuration
		FROM ClientDayMetadata
		WHERE UserId = @userId;
		delete ClientDayMetadata where exists (select 1 from @First10Rows r where r.ClientId = ClientDayMetadata.ClientId and r.UserId = ClientDayMetadata.UserId and r.LocalDay = ClientDayMetadata.LocalDay);
		""", true);
		cm.Parameters.AddWithValue("@userId", userId);
		cm.Parameters.AddWithValue("@bulkSize", bulkSize);

		// The batch runs repeatedly until it deletes nothing; each pass removes at most 200
		// ClientDayMetadata rows, so a user with 1,000 rows takes five deleting passes plus one
		// that returns zero. This loop never exits unless a pass reports zero affected rows.
		while (true)
		{
			var result = await ConnectionPairSource.Connections.ExecuteWriteCommandAsync(cm, cancellationToken);
			if (result == 0)
			{
				return;
			}
		}
	}

	/// <summary>
	/// Creates new simple ManicTimeUser from specified parameters.
	/// </summary>
	public IUserSource CreateUserSource(string username, string displayName = null, string password = null,
		string token = null, string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null)
	{
		return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
	}

	public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
	{
		// The entry removed is the highest-priority source with a matching username;
		// lower-priority entries with the same name remain.
		lock (UserSources)
		{
			var user = UserSources
				.Where(k => k.Username == serverUser.Username)
				.OrderByDescending(k => k.Priority)
				.FirstOrDefault();
			
			if (user != null && UserSources.Contains(user))
			{
				UserSources.Remove(user);
			}
		}
		// Running tasks for the user are cancelled after removal from UserSources, and the cache
		// is refreshed before the user is reloaded so the returned object reflects the
		// deactivation.
		_ = await DatabaseDispatcher.CancelCurrentTasksForUserAsync(serverUser.UserId); 
		
		RefreshUserCacheByUserId(serverUser.UserId);
		return await GetUserByIdAsync(serverUser.UserId, cancellationToken);

	}

	/// <summary>
	/// Checks if database contains allowed number of users
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
	{
		lock (UserSources)
		{
			// The limit is checked against the in-memory source count, not a database query,
			// despite the summary.
			return LimitationValidator.IsUserCountWithinLimitWhenTrialExpired(UserSources.Count);
		}

	}
	
	/// <summary>
	/// Gets a list of users and indicates whether each user can be modified by the given user.
	/// </summary>
	/// <param name="users">The list of users to check.</param>
	/// <param name="currentUserId">The ID of the current user.</param>
	/// <param name="cancellationToken">A token to cancel the operation.</param>
	public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
	{
		var result = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();

		// The current user is loaded once and shared by every entry; a duplicate UserId in users
		// overwrites the earlier result.
		var currentUser = await GetUserByIdAsync(currentUserId, cancellationToken);
		foreach (var user in users)
		{
			result[user.UserId] = GetStaticOperationsForUser(user, currentUser);
		}

		return result;
	}
	
	/// <summary>
	/// Checks if the user operations for the given user allow the specified operation by the current user.
	/// </summary>
	/// <param name="user">The user for which the operations are checked.</param>
	/// <param name="currentUserId">The ID of the current user performing the operation.</param>
	/// <param name="serverUserOperation">The operation to check.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
	{
		var currentUser = await GetUserByIdAsync(currentUserId, cancellationToken);
		var operations = GetStaticOperationsForUser(user, currentUser);

		return operations.Contains(serverUserOperation);
	}
}
