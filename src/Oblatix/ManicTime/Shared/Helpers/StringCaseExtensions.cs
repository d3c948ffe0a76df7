namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringCaseExtensions
{
    /// <summary>
    /// Only the first character changes: "UserName" gives "userName". Null and empty come back as
    /// given.
    /// </summary>
    public static string ToCamelCase(this string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value[1..];

    public static string ToPascalCase(this string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];
}
