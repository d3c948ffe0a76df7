using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public class UserDetails(string name, string email)
{
    public string Name { get; } = name;
    public string Email { get; } = email;
}

/// <summary>
/// A user who signs in with a user name (an e-mail address) and password; the user key is the
/// lower-case user name.
/// </summary>
public class ManicTimeUser(string username, string displayName, string password, string token, string cookieSecret,
    string lockSecret, string passwordResetSecret) : IUserSource
{
    public string UserType => "ManicTime";
    /// <summary>
    /// Lower-cased with the invariant culture, so the key is the same on any machine. A null user
    /// name gives a null key.
    /// </summary>
    public string UserKey => Username?.ToLowerInvariant();
    public string Username { get; } = username;
    public string DisplayName { get; } = displayName;
    public string Password { get; } = password;
    public string Token { get; } = token;
    public string CookieSecret { get; } = cookieSecret;
    public string LockSecret { get; } = lockSecret;
    public string PasswordResetSecret { get; } = passwordResetSecret;
    public DateTime? PasswordResetDate { get; init; }
    public string UserSecurityId { get; init; }
    public string HashedPassword { get; init; }

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out _);

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult(new UserDetails(DisplayName, Username));
}
