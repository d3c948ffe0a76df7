using System.Reactive.Subjects;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A team member holds the listed operations over the team's other members.
/// </summary>
public record TeamMember(int UserId, string EnvironmentId = null, Operation[] Operations = null);

public record Team(int Id, string Name, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(a => a.UserId != userId).ToArray() };
}

public record TeamSaved(Team Team);

/// <summary>
/// Teams in the JSON store; every save is published on <see cref="Saved"/>.
/// </summary>
public class TeamDatabase(JsonStore store)
{
    private const string Name = "teams";
    private readonly Subject<TeamSaved> _saved = new();

    public IObservable<TeamSaved> Saved => _saved;

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(store.Read<Team>(Name));

    public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        team = store.Save(Name, team, a => a.Id, (a, id) => a with { Id = id });
        _saved.OnNext(new TeamSaved(team));
        return Task.FromResult(team);
    }
}
