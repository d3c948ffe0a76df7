using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService
{
    private async Task<ServerUser> GetUserByIdAsync(int userId, CancellationToken cancellationToken) =>
        (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

    /// <summary>
    /// The operations that do not hang on the licence's free seats (so never Activate).
    /// </summary>
    private IReadOnlySet<ServerUserOperation> GetStaticOperationsForUser(ServerUser user, ServerUser currentUser) =>
        new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(_globalAppSettings.GetSnapshot().AuthenticationType(), currentUser.UserId, false))
            .GetUserAllOperations(user);

    private static bool UserAppearsInZones(int[] users, Dictionary<string, int[]> zones, int userId) =>
        users?.Contains(userId) == true || zones?.Values.Any(a => a?.Contains(userId) == true) == true;

    /// <summary>
    /// An exported password is <see cref="PasswordHasher"/>'s "iterations.salt.hash".
    /// </summary>
    private static (int Iterations, string Salt, string ContainedHash) GetDecodedPasswordParams(string hashedPassword)
    {
        var parts = hashedPassword.Split('.');
        return (int.Parse(parts[0]), parts[1], parts[2]);
    }

    /// <summary>
    /// The imported name and password replace those of the matching user, or make a new one.
    /// </summary>
    private static ServerUser ReplaceUserDataWithImportData(ManicTimeUser manicTimeUser, string password, int iterations, string salt, ServerUser existingUser) =>
        (existingUser ?? ServerUser.CreateNew(manicTimeUser.UserType, manicTimeUser.UserKey, manicTimeUser.Username, manicTimeUser.DisplayName,
            null, null, null, null, null, 0, null))
        .Update(manicTimeUser.Username, manicTimeUser.DisplayName, manicTimeUser.UserKey) with { Password = password, PasswordSalt = salt };
}
