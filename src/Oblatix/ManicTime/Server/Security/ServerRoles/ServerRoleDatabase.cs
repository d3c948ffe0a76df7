using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public record ServerRole(int Id, string Name, Operation[] Operations, int[] UserIds);

/// <summary>
/// Server roles grant operations to the users in them.
/// </summary>
public class ServerRoleDatabase(JsonStore store)
{
    private const string Name = "serverRoles";

    public Task<ServerRole[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(store.Read<ServerRole>(Name));

    public Task<ServerRole> SaveAsync(ServerRole role, CancellationToken cancellationToken) =>
        Task.FromResult(store.Save(Name, role, a => a.Id, (a, id) => a with { Id = id }));

    public async Task<AuthorizationToken> CreateTokenAsync(int userId, CancellationToken cancellationToken)
    {
        var roles = await GetAllAsync(cancellationToken);
        // The union of the operations of every role that lists the user. A user in no role gets an
        // empty token.
        return new AuthorizationToken(roles.Where(a => a.UserIds.Contains(userId)).SelectMany(a => a.Operations));
    }

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        store.Update<ServerRole>(Name, roles =>
        {
            // Roles are immutable records, so each one is replaced with a copy without the user.
            // Roles without the user are rewritten unchanged.
            for (var i = 0; i < roles.Count; i++)
                roles[i] = roles[i] with { UserIds = roles[i].UserIds.Where(a => a != userId).ToArray() };
        });
        return Task.CompletedTask;
    }
}
