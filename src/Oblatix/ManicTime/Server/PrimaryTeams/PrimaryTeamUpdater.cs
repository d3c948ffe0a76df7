using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Keeps each user's primary team while it can still be theirs; otherwise it becomes the first
/// team (by id) that can be, or none.
/// </summary>
public class PrimaryTeamUpdater(TeamDatabase teamDatabase, IUserDatabase userDatabase, UserService userService)
{
    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        var teams = (await teamDatabase.GetAllAsync(cancellationToken)).OrderBy(a => a.Id).ToArray();
        foreach (var user in await userDatabase.GetAllUsersAsync(cancellationToken))
        {
            var teamIds = teams.Where(a => a.CanBePrimaryTeamForUser(user.UserId)).Select(a => (int?)a.Id).ToArray();
            var primaryTeamId = teamIds.Contains(user.PrimaryTeamId) ? user.PrimaryTeamId : teamIds.FirstOrDefault();
            if (primaryTeamId != user.PrimaryTeamId)
                await userService.SetPrimaryTeamAsync(user.UserId, primaryTeamId, cancellationToken);
        }
    }
}
