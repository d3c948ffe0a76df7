/// <summary>
/// The project's hidden constants are not decoded: every id gives 0, as LicenseMessages gives empty hidden messages.
/// </summary>
internal static class ConstantDecoder
{
    public static int GetInt32(int id) => 0;

    public static int ywt(int id) => 0;
}
