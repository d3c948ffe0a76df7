using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase)
{
    /// <summary>
    /// The other members of the teams in which the current user's membership holds the operation.
    /// </summary>
    public async Task<IEnumerable<TeamMember>> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var userId = userAccessor.User.UserId;
        return (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => a.Members.Any(b => b.UserId == userId && b.Operations?.Contains(operation) == true))
            .SelectMany(a => a.Members)
            .Where(a => a.UserId != userId);
    }
}
