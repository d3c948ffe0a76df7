namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A settings scope is stored as its own file; the global scope under "global", others as
/// "{type}-{id}".
/// </summary>
public class SettingsScope(string type, string id)
{
    public string Type { get; } = type;
    public string Id { get; } = id;

    internal string FileName => Id == null ? Type.ToLowerInvariant() : Type + "-" + Id;
}

public static class SettingsScopes
{
    public static readonly SettingsScope Global = new("Global", null);

    public static SettingsScope User(int userId) => new("User", userId.ToString());
}
