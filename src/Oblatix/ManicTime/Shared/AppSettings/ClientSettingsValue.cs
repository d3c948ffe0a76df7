using System.Text.Json;
using System.Text.Json.Nodes;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Client settings as stored under "clientSettings"; Global holds the dynamic settings as JSON.
/// </summary>
public record ClientSettingsValue(string Global)
{
    public ClientSettingsDto DeserializeGlobal() =>
        Global == null ? null : JsonSerializer.Deserialize<ClientSettingsDto>(Global, JsonStore.Options);
}

/// <summary>
/// Named sections of a JSON object; Update replaces one section and Serialize gives the JSON back.
/// </summary>
public class DynamicSettings(string global)
{
    private readonly JsonObject _values = global == null ? new JsonObject() : JsonNode.Parse(global)!.AsObject();

    public DynamicSettings Update(string key, object value)
    {
        _values[key] = JsonSerializer.SerializeToNode(value, JsonStore.Options);
        return this;
    }

    public string Serialize() => _values.ToJsonString();
}

public static class GlobalAppSettingsExtensions
{
    public static ClientSettingsValue GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ClientSettingsValue>("clientSettings") ?? new ClientSettingsValue(null);

    public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, ClientSettingsValue value) =>
        updater.Set("clientSettings", value);
}
