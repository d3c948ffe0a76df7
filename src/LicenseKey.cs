/*
 * Holds a license key as a type plus an identifier and secret, and converts it to and from text:
 * "none" means no license, and a plain-text key is the identifier and secret joined by a pipe.
 */
using System;

internal record LicenseKey(LicenseType LicenseType, string Identifier, string Secret)
{
    public static readonly LicenseKey NoLicense = new(LicenseType.None, null, null);

    /// <summary>
    /// Both parts are trimmed when the record is built, so Parse(" a | b ") yields identifier "a"
    /// and secret "b".
    /// </summary>
    public string Identifier { get; } = Identifier?.Trim();
    public string Secret { get; } = Secret?.Trim();

    public static LicenseKey Create(string identifier, string secret) => new(LicenseType.PlainText, identifier, secret);

    public string ToKeyString()
    {
        if (LicenseType == LicenseType.None)
            return "none";

        if (LicenseType == LicenseType.PlainText && !string.IsNullOrEmpty(Identifier) && !string.IsNullOrEmpty(Secret))
            return Identifier + "|" + Secret;

        // A plain-text key that lacks either part turns into an empty string.
        return string.Empty;
    }

    public static LicenseKey Parse(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return null;
        
        if (content == "none")
            return new LicenseKey(LicenseType.None, null, null);
        
        var split = content.Split("|", StringSplitOptions.None);
        return new LicenseKey(LicenseType.PlainText, split[0], split[1]);
    }
}
