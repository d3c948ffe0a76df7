using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

internal static class LicenseFileHelper
{
    /// <summary>When set, licence file read and write errors are traced instead of thrown.</summary>
    public static bool IsLogging { get; set; }

    /// <summary>Licence files live in a per-user application data folder named after this assembly.</summary>
    public static string GetLicenseDirectory(LicenseContext context, Type type) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), typeof(LicenseFileHelper).Assembly.GetName().Name);

    public static void DeleteFile(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    public static string GetSavedLicenseKey(Assembly assembly, Type type) => LicenseManager.CurrentContext.GetSavedLicenseKey(type, assembly);

    public static string ToEncodedString(byte[] bytes, EncodingKind kind) =>
        kind == EncodingKind.Hex ? Convert.ToHexString(bytes) : Convert.ToBase64String(bytes);

    public static byte[] FromEncodedString(string text, EncodingKind kind) =>
        kind == EncodingKind.Hex ? Convert.FromHexString(text) : Convert.FromBase64String(text);

    public static int GetArrayLength(int length) => length;

    /// <summary>RSA/SHA1 signature of the bytes.</summary>
    public static byte[] EncodeBytes(RSACryptoServiceProvider rsa, byte[] bytes) =>
        rsa.SignData(bytes, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);

    public static void TraceLine(string title, string message) => Trace.WriteLine(message, title);

    /// <summary>Up to three hex digits taken from the SHA1 of the name.</summary>
    public static string GetUserCode(string userName)
    {
        var hash = SHA1.HashData(Encoding.UTF8.GetBytes(userName));
        return (hash[0] << 4 | hash[1] >> 4).ToString("X");
    }

    public static RSACryptoServiceProvider xam() => new();

    /// <summary>Loads the RSA key held in the named element.</summary>
    public static void xaf(RSACryptoServiceProvider rsa, XmlReader reader, string name)
    {
        reader.ReadStartElement(name);
        reader.MoveToContent();
        rsa.FromXmlString(reader.ReadOuterXml());
        reader.ReadEndElement();
    }

    /// <summary>Reads the named element's Base64 text.</summary>
    public static byte[] xac(XmlReader reader, string name) => Convert.FromBase64String(reader.ReadElementString(name));

    /// <summary>Writes the RSA key in the named element, with its private parts only when includeSecrets.</summary>
    public static void xae(RSACryptoServiceProvider rsa, XmlWriter writer, string name, bool includeSecrets)
    {
        writer.WriteStartElement(name);
        writer.WriteRaw(rsa.ToXmlString(includeSecrets));
        writer.WriteEndElement();
    }
}
