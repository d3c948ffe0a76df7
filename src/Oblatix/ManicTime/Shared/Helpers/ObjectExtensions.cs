namespace Oblatix.ManicTime.Shared.Helpers;

public static class ObjectExtensions
{
    /// <summary>
    /// The message names the static type T, since a null value has no runtime type.
    /// </summary>
    public static void AssertNotNull<T>(this T value)
    {
        if (value == null)
            throw new InvalidOperationException(typeof(T).Name + " is not set.");
    }

    public static bool EqualsIgnoringCase(this string value, string other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
}
