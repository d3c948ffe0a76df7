using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Passwords are reset only for users who sign in here with one; an archived user is activated
/// only while the licence has a free seat; nobody deactivates or deletes themselves.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IEnumerable<ServerUserOperation> Build(ServerUser user)
    {
        if (authenticationType == "ManicTime" && user.UserType == "ManicTime")
            yield return ServerUserOperation.ResetPassword;
        if (user.Archived && isUserCountBelowLicenseLimit)
            yield return ServerUserOperation.Activate;
        if (user.UserId == currentUserId)
            yield break;
        if (!user.Archived)
            yield return ServerUserOperation.Deactivate;
        yield return ServerUserOperation.Delete;
    }
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder builder)
{
    public IEnumerable<ServerUserOperation> GetAllowedOperations(ServerUser user) => builder.Build(user);

    public IReadOnlySet<ServerUserOperation> GetUserAllOperations(ServerUser user) => builder.Build(user).ToHashSet();
}
