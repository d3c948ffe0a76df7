using System.Collections.ObjectModel;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>Field values of a change-log entity, by field name.</summary>
public class EntityValues(IDictionary<string, object> values) : ReadOnlyDictionary<string, object>(values)
{
    /// <summary>Keeps the non-null values; a later value of the same key wins.</summary>
    public static EntityValues CreateNonNullValues(params KeyValuePair<string, object>[] values)
    {
        var result = new Dictionary<string, object>();
        foreach (var (key, value) in values)
            if (value != null)
                result[key] = value;
        return new EntityValues(result);
    }
}
