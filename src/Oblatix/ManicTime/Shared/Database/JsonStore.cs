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

    /// <summary>
    /// Saves an item in place of the one with its id; an item with id 0 gets an id never given
    /// before in the collection.
    /// </summary>
    public T Save<T>(string name, T item, Func<T, int> id, Func<T, int, T> withId) =>
        Update<T, T>(name, items =>
        {
            if (id(item) == 0)
                item = withId(item, Update<int, int>(name + ".lastId", last =>
                {
                    var next = Math.Max(last.SingleOrDefault(), items.Select(id).DefaultIfEmpty().Max()) + 1;
                    last.Clear();
                    last.Add(next);
                    return next;
                }));
            items.RemoveAll(a => id(a) == id(item));
            items.Add(item);
            return item;
        });

    private List<T> Load<T>(string name)
    {
        var path = GetPath(name);
        return File.Exists(path) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), Options) ?? [] : [];
    }

    private string GetPath(string name) => Path.Combine(DataDir, "store", name + ".json");
}
