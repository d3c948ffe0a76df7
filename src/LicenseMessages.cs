/// <summary>
/// Holds the text used when license files cannot be read or written, along with fallback and
/// default product name text; the static constructor sets every field to the empty string, so
/// titles and messages stay empty until something assigns them.
/// </summary>
internal static class LicenseMessages
{
    public static string ReadErrorFormat;
    public static string ReadErrorTitle;
    public static string FallbackMessage;
    public static string SpareMessage;
    public static string DefaultProductName;
    public static string WriteErrorFormat;
    public static string WriteErrorTitle;
    static LicenseMessages()
    {
        ReadErrorFormat = string.Empty;
        ReadErrorTitle = string.Empty;
        FallbackMessage = string.Empty;
        SpareMessage = string.Empty;
        DefaultProductName = string.Empty;
        WriteErrorFormat = string.Empty;
        WriteErrorTitle = string.Empty;
    }
}
