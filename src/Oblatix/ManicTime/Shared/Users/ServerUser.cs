using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user account as stored. Every change gives a new instance. For ManicTime users the username
/// is the e-mail address.
/// </summary>
public record ServerUser
{
    /// <summary>
    /// 0 until the user is first saved; saving with 0 gives it the next id.
    /// </summary>
    public int UserId { get; init; }
    public string UserType { get; init; }
    public string UserKey { get; init; }
    public string Username { get; init; }
    public string DisplayName { get; init; }
    /// <summary>
    /// Not serialized; it only mirrors DisplayName.
    /// </summary>
    [JsonIgnore]
    public string Name => DisplayName;
    public string Email { get; init; }
    public string Password { get; init; }
    public string PasswordSalt { get; init; }
    public string Token { get; init; }
    public string CookieSecret { get; init; }
    public string LockSecret { get; init; }
    public string PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    /// <summary>
    /// Once true it stays true, because Update only ORs the new change into it.
    /// </summary>
    public bool IsUsernameChanged { get; init; }
    public string WindowsDomainAlias { get; init; }
    public string WindowsDomainSid { get; init; }
    /// <summary>
    /// The one settable property. Setting it changes this instance in place, unlike the with-copies
    /// below.
    /// </summary>
    public int? PrimaryTeamId { get; set; }
    public bool Deleted { get; init; }
    public bool? ShouldBeDeleted { get; init; }
    public bool Archived { get; init; }
    public string MailError { get; init; }
    public int OriginalUserId { get; init; }

    public static ServerUser CreateNew(string userType, string userKey, string username, string displayName,
        string email, string passwordDigest, string passwordSalt, string windowsAccountSid, string windowsAccountDomain,
        int originalUserId, string lockSecret)
    {
        // UserId stays 0 so that saving assigns one. A ManicTime user without an e-mail gets the
        // username as the e-mail.
        return new ServerUser
        {
            UserType = userType,
            UserKey = userKey,
            Username = username,
            DisplayName = displayName,
            Email = email ?? (userType == "ManicTime" ? username : null),
            Password = passwordDigest,
            PasswordSalt = passwordSalt,
            WindowsDomainSid = windowsAccountSid,
            WindowsDomainAlias = windowsAccountDomain,
            OriginalUserId = originalUserId,
            LockSecret = lockSecret,
        };
    }

    /// <summary>
    /// A null e-mail keeps the current one (a ManicTime user's is its username); the reset secret is
    /// replaced by the given one.
    /// </summary>
    public ServerUser Update(string username, string displayName, string userKey, string email = null, string passwordResetSecret = null) =>
        this with
        {
            Username = username,
            DisplayName = displayName,
            UserKey = userKey,
            Email = email ?? (UserType == "ManicTime" ? username : Email),
            IsUsernameChanged = IsUsernameChanged || username != Username,
            PasswordResetSecret = passwordResetSecret,
            PasswordResetDate = passwordResetSecret == null ? null : PasswordResetDate,
        };

    /// <summary>
    /// Also clears the reset secret and its date.
    /// </summary>
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) =>
        RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

    /// <summary>
    /// Each value is stored as encoded lower-case hex: the bytes { 0xAB, 0x01 } give
    /// Encode("ab01").
    /// </summary>
    public ServerUser ResetPassword(string password, byte[] token, byte[] cookieSecret) =>
        ResetPasswordHard(password, SecretEncoder.Encode(Convert.ToHexStringLower(token)), SecretEncoder.Encode(Convert.ToHexStringLower(cookieSecret)));

    /// <summary>
    /// A hard reset that also clears the lock secret.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        ResetPasswordHard(password, token, cookieSecret) with { LockSecret = null };

    /// <summary>
    /// Replaces any earlier lock secret.
    /// </summary>
    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetMailError(string mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };

    /// <summary>
    /// Only sets the flag, and queries that leave out users marked as deleted then skip the user.
    /// UserDatabase.DeleteAsync removes the record itself.
    /// </summary>
    public ServerUser Delete() => this with { Deleted = true };

    /// <summary>
    /// An archived user takes no licence seat and cannot sign in.
    /// </summary>
    public ServerUser Archive() => this with { Archived = true };

    /// <summary>
    /// The same as Archive, because there is no separate deactivated flag.
    /// </summary>
    public ServerUser Deactivate() => Archive();
}
