using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Shared.Database;

/// <summary>
/// Keeps each collection as one JSON file under "store" in the data directory. Every change is a
/// locked read-modify-write of the whole file.
/// </summary>
public class JsonStore(IConfiguration configuration)
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly object _syncRoot = new();

    public string DataDir => Path.GetFullPath(configuration["DataDir"] ?? "data");

    public T[] Read<T>(string name)
    {
        lock (_syncRoot)
            return Load<T>(name).ToArray();
    }

    public TResult Update<T, TResult>(string name, Func<List<T>, TResult> change)
    {
        lock (_syncRoot)
        {
            var items = Load<T>(name);
            var result = change(items);
            var path = GetPath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(items, Options));
            return result;
        }
    }

    public void Update<T>(string name, Action<List<T>> change) => Update<T, bool>(name, items => { change(items); return true; });

    public static int NextId<T>(List<T> items, Func<T, int> id) => items.Select(id).DefaultIfEmpty().Max() + 1;

    private List<T> Load<T>(string name)
    {
        var path = GetPath(name);
        return File.Exists(path) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), Options) ?? [] : [];
    }

    private string GetPath(string name) => Path.Combine(DataDir, "store", name + ".json");
}
