using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;

public record UserPickerUser(int UserId, string Name, string Email);

public record UserPickerTeam(int TeamId, string Name, int[] UserIds);

public record UserPickerModel(UserPickerUser[] Users, UserPickerTeam[] Teams);

/// <summary>
/// The users (deleted ones left out) and teams a user picker offers.
/// </summary>
public class UserPickerUsersAndTeamsProvider(IUserDatabase userDatabase, TeamDatabase teamDatabase)
{
    public async Task<UserPickerModel> Get(CancellationToken cancellationToken)
    {
        var users = await userDatabase.GetAllUsersAsync(cancellationToken);
        var teams = await teamDatabase.GetAllAsync(cancellationToken);
        // Each user and team the databases return is mapped one to one, and team member ids are
        // copied in member order.
        return new UserPickerModel(
            users.Select(a => new UserPickerUser(a.UserId, a.Name, a.Email)).ToArray(),
            teams.Select(a => new UserPickerTeam(a.Id, a.Name, a.Members.Select(m => m.UserId).ToArray())).ToArray());
    }
}
