/// <summary>
/// The project's hidden strings are not decoded: every id gives string.Empty, as LicenseMessages does for its messages.
/// </summary>
internal static class StringDecoder
{
    public static string GetString(int id) => string.Empty;

    public static string ywn(int id) => string.Empty;
}
