namespace Oblatix.ManicTime.Shared.Users;

public record GetOrCreateUserResult(ServerUser ServerUser, bool IsExistingUser);

public class UserNotFoundException() : Exception("The user could not be found.");

/// <summary>
/// A record was changed by someone else between its read and its save.
/// </summary>
public class DbConcurrencyException(string message) : Exception(message);

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + "|" + userKey;
}

/// <summary>
/// What a user may do with another user's account.
/// </summary>
public enum ServerUserOperation
{
    ResetPassword,
    Activate,
    Deactivate,
    Delete,
}

/// <summary>
/// Builds a stored password (<see cref="PasswordHasher"/>'s "iterations.salt.hash") from a hash
/// that was made with the given salt and iterations.
/// </summary>
public static class PasswordStringHasher
{
    public static string HashPassword(string containedHash, string salt, int iterations) => $"{iterations}.{salt}.{containedHash}";
}
