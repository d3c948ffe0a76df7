using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared;

public static class StringExtensions
{
    /// <summary>
    /// SHA-256 of the UTF-8 text, as lower-case hex.
    /// </summary>
    public static string AsHashString(this string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public static byte[] FromHexString(this string value) => Convert.FromHexString(value);
}
