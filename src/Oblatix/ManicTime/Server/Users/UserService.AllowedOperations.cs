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
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{

	private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
	{
		// Timelines are deleted before custom work hours; both are keyed only by user id, so the
		// user's own record is left in place.
		await DeleteUserTimelinesAsync(user.UserId, cancellationToken);
		await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken);
	}

	/// <summary>
	/// Creates new simple ManicTimeUser from specified parameters.
	/// </summary>
	public IUserSource CreateUserSource(string username, string displayName = null, string password = null,
		string token = null, string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null)
	{
		return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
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
