using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    Authenticated,
}

/// <summary>
/// Marks a request that the UI sends as POST /ui/{type name}.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute(UiRequestAccess access) : Attribute
{
    public UiRequestAccess Access { get; } = access;
}

public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions DefaultNotIndented = new(JsonSerializerDefaults.Web);
}
