using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;

    public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor,
        IUserDatabase userDatabase, IMultitenancySettings multitenancySettings, TeamMembersChecker teamMembersChecker)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _teamMembersChecker = teamMembersChecker;
    }

    /// <summary>
    /// Gets all users that are visible to the current user within the current tenant.
    /// When multitenancy is enabled, this returns only the current user.
    /// When multitenancy is disabled, this returns users based on the current user's operations.
    /// </summary>
    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        return await GetUsersVisibleToCurrentUserAsync(
            userIdsToCheck: null,
            cancellationToken).ConfigureAwait(false);
    }
    
    /// <summary>
    /// Gets users that are visible to the current user within the current tenant.
    /// </summary>
    /// <param name="userIdsToCheck">List of user IDs to check, or null to get all users</param>
    /// <param name="cancellationToken"></param>
    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck, CancellationToken cancellationToken = default)
    {
        // An empty list returns no users, while null means every user.
        if (userIdsToCheck?.Length == 0) return [];
        
        // With multitenancy each user can see only themselves.
        if (_multitenancySettings.Enabled)
        {
            return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId) ? new[] { _userAccessor.User } : [];
        }

        // A request for only the current user skips the database and the permission checks.
        if (userIdsToCheck is [var userIdToCheck] && userIdToCheck == _userAccessor.User.UserId)
        {
            return [_userAccessor.User];
        }

        // Requested ids that are not in the database are absent from the result.
        var users = userIdsToCheck == null
            ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
            : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);
        
        // The ViewUsers permission shows every user that was loaded.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
        {
            return users;
        }
        
        // Otherwise only members of teams where the current user holds ViewUsers are kept, plus
        // the current user.
        var teamMembers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);
        var returnUserIds = teamMembers.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();
        return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    }
}
