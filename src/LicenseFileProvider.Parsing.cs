using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// A licence key is the encoded DES encryption (key and vector from the settings' pass phrase) of the licence text,
/// padded to a fixed length, followed by its RSA/SHA1 signature. A key parses only when that signature verifies with
/// the settings' RSA key.
/// </summary>
internal partial class LicenseFileProvider
{
    private ProductLicense ParseLicense(string licenseKey, LicenseUsageMode mode, bool keepText, ref string result)
    {
        if (config?.PassPhrase == null || string.IsNullOrWhiteSpace(licenseKey))
            return null;

        byte[] data;
        try
        {
            SetKeys(DeriveKey(config.PassPhrase, config.Frequency));
            data = DecryptToBytes(licenseKey.Trim(), config.Period);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return null;
        }

        int textLength = data.Length - config.RsaProvider.KeySize / 8;
        if (textLength < 0 || !Verify(data[..textLength], data[textLength..]))
            return null;

        string text = Encoding.UTF8.GetString(data, 0, textLength).TrimEnd('\0');
        if (keepText)
            result = text;
        // The seat count lies in the text, where SettingsLicenseProvider reads it.
        return new ProductLicense(licenseKey, 0, text);
    }

    private ProductLicense ParseLicense(string text, LicenseContext context, Type type)
    {
        string result = null;
        return ParseLicense(text, context.UsageMode, false, ref result);
    }

    private static bool Verify(byte[] text, byte[] signature)
    {
        try
        {
            return config.RsaProvider.VerifyData(text, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException e)
        {
            throw new SHA1EncryptionNotSupportedException(e.Message, e);
        }
    }

    private static byte[] DeriveKey(string passPhrase, int length) => SHA1.HashData(Encoding.UTF8.GetBytes(passPhrase))[..length];

    private string EncryptBytes(EmailReportSettings settings, byte[] keyBytes, byte[] textBytes, int length)
    {
        SetKeys(keyBytes);
        Array.Resize(ref textBytes, length);
        return EncryptToString([.. textBytes, .. LicenseFileHelper.EncodeBytes(settings.RsaProvider, textBytes)], settings.Period);
    }

    private static void SetKeys(byte[] keyBytes)
    {
        key = ExpandKey(keyBytes);
        vector = new byte[LicenseFileHelper.GetArrayLength(ConstantDecoder.GetInt32(16))];
        Array.Copy(key, vector, ConstantDecoder.GetInt32(7));
    }
}
