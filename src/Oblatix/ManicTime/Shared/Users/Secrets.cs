using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// PBKDF2 (SHA-256) hashes stored as "iterations.salt.hash", salt and hash in Base64.
/// </summary>
public class PasswordHasher
{
    private const int Iterations = 10000;

    public string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(Hash(password, salt, Iterations))}";
    }

    public bool VerifyPassword(string passwordHash, string password)
    {
        var parts = passwordHash.Split('.');
        return parts.Length == 3 && int.TryParse(parts[0], out var iterations) &&
               CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(parts[2]), Hash(password, Convert.FromBase64String(parts[1]), iterations));
    }

    private static byte[] Hash(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
}

public class TokenGenerator
{
    public string Generate() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
}

/// <summary>
/// Secrets are stored encoded rather than as typed; Decode gives back what Encode was given.
/// </summary>
public static class SecretEncoder
{
    public static string Encode(string secret) => secret == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(secret));

    public static string Decode(string encoded) => encoded == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
}
