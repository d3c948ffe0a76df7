namespace Oblatix.ManicTime.Shared.Helpers;

public static class WhereNotNullExtensions
{
    /// <summary>
    /// The null-forgiving operator only retypes the result; the Where does the filtering.
    /// </summary>
    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> source) where T : class => source.Where(a => a != null)!;
}
