using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamExtensions
{
    /// <summary>
    /// Only a membership with no EnvironmentId counts. Memberships tied to an environment cannot
    /// make the team primary.
    /// </summary>
    public static bool CanBePrimaryTeamForUser(this Team team, int userId)
    {
        return team.Members.Any(a => a.UserId == userId && a.EnvironmentId == null);
    }
}
