/*
 * Holds one process-wide AES key and IV, set through SetKey and SetIv. It uses them to encrypt an
 * XElement into bytes and to decrypt bytes back into an XElement. Both methods throw until the key
 * and the IV are both set. Each call creates a new Aes instance with the library's default mode
 * and padding.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlAesCrypto
{
    private static Func<byte[]>? _keyGetter;
    private static Func<byte[]>? _ivGetter;

    /// <summary>
    /// Calling this again replaces the key for all later Encrypt and Decrypt calls.
    /// </summary>
    internal static void SetKey(byte[] key)
    {
        _keyGetter = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _ivGetter = () => iv;
    }

    public static byte[] Encrypt(XElement element)
    {
        if (_keyGetter == null || _ivGetter == null)
            throw new InvalidOperationException(@"Missing IV and/or KEY.");

        using (var aes = Aes.Create())
        using (var encryptor = aes.CreateEncryptor(_keyGetter(), _ivGetter()))
        using (var memStream = new MemoryStream())
        using (var cryptoStream = new CryptoStream(memStream, encryptor, CryptoStreamMode.Write))
        {
            element.Save(cryptoStream);
            // Writes the padded final block; without it the output would be cut short and Decrypt
            // would fail.
            cryptoStream.FlushFinalBlock();
            byte[]? retVal = memStream.ToArray();
            memStream.Position = 0;
            return retVal;
        }
    }

    public static XElement Decrypt(byte[] input)
    {
        if (_keyGetter == null || _ivGetter == null)
            throw new InvalidOperationException(@"Missing IV and/or KEY.");

        using (var aes = Aes.Create())
        using (var decryptor = aes.CreateDecryptor(_keyGetter(), _ivGetter()))
        using (var memStream = new MemoryStream())
        using (var cryptoStream = new CryptoStream(memStream, decryptor, CryptoStreamMode.Write))
        {
            // Decryption also runs in write mode: the ciphertext is pushed through, and the
            // plaintext collects in memStream, which is rewound before XElement.Load reads it. A
            // wrong key or damaged data can throw here, and FileXmlRepository catches that.
            cryptoStream.Write(input);
            cryptoStream.FlushFinalBlock();
            memStream.Position = 0;
            return XElement.Load(memStream);
        }
    }
}
