using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Shared.Users;

public record SecurityId(string Value);

/// <summary>
/// Filters users; All includes archived users and leaves out those marked as deleted.
/// </summary>
public record UserDatabaseQuery
{
    /// <summary>
    /// One shared instance. The With methods return copies and never change it.
    /// </summary>
    public static UserDatabaseQuery All { get; } = new();

    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }
    public string UserType { get; init; }
    public string UserKey { get; init; }
    public int[] UserIds { get; init; }
    public SecurityId[] SecurityIds { get; init; }
    public string[] UserNames { get; init; }

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public UserDatabaseQuery WithSecurityIds(params SecurityId[] securityIds) => this with { SecurityIds = securityIds };

    public UserDatabaseQuery WithUserNames(params string[] userNames) => this with { UserNames = userNames };

    /// <summary>
    /// A null filter matches everyone, and an empty array matches no one. UserKey counts only
    /// together with UserType. Security ids are compared with UserKey by exact case, while user
    /// names ignore case.
    /// </summary>
    public bool Matches(ServerUser user) =>
        (IncludeArchived || !user.Archived) &&
        (IncludeMarkedAsDeleted || !user.Deleted) &&
        (UserType == null || (user.UserType == UserType && user.UserKey == UserKey)) &&
        (UserIds == null || UserIds.Contains(user.UserId)) &&
        (SecurityIds == null || SecurityIds.Any(a => a.Value != null && a.Value == user.UserKey)) &&
        (UserNames == null || UserNames.Contains(user.Username, StringComparer.OrdinalIgnoreCase));
}

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken = default, params int[] userIds);

    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);
}

/// <summary>
/// Users in the JSON store; saving a user with id 0 gives it the next id.
/// </summary>
public class UserDatabase(JsonStore store) : IUserDatabase
{
    private const string Name = "users";

    /// <summary>
    /// Reads the whole list and filters it in memory.
    /// </summary>
    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        Task.FromResult(store.Read<ServerUser>(Name).Where(query.Matches).ToArray());

    /// <summary>
    /// Includes archived users but not users marked as deleted.
    /// </summary>
    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken = default, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken) =>
        Task.FromResult(store.Save(Name, user, a => a.UserId, (a, id) => a with { UserId = id }));

    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Removes the record itself, unlike ServerUser.Delete, which only sets a flag. An unknown
        // id removes nothing.
        store.Update<ServerUser>(Name, users => users.RemoveAll(a => a.UserId == userId));
        return Task.CompletedTask;
    }
}
