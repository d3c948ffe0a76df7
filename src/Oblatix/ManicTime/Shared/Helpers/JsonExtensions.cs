using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class JsonExtensions
{
    /// <summary>
    /// The runtime type is serialized with default options, so property names keep their case.
    /// </summary>
    public static string ToJson(this object value) => JsonSerializer.Serialize(value);
}
