using System.Reactive.Disposables;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// Reads a dotted key ("a.b.c"): the stored value, else the host configuration, else default.
    /// </summary>
    T Get<T>(string key);

    string AuthenticationType();

    bool MultitenancyEnabled();

    string DataDir();
}

public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    void Set<T>(string key, T value);

    void Delete(string rootKey);

    IEnumerable<string> GetAllRootKeys();

    Task CommitAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The global scope's updater, committed with this one (this one for the global scope).
    /// </summary>
    IGlobalAppSettingsUpdater Global { get; }
}

/// <summary>
/// Keeps settings as one JSON file per scope in the "settings" folder of the data directory. An
/// updater works on a copy of its scope and writes it on commit; subscribers then get a new
/// snapshot.
/// </summary>
public class GlobalAppSettings(IConfiguration configuration)
{
    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly object _syncRoot = new();
    private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = [];
    private readonly IConfiguration _configuration = configuration;

    public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[] scopes = null, bool throwOnMissingSource = true, bool async = true)
    {
        // Global comes first, so Get, which reads the layers in reverse, lets the requested scopes
        // override it. Later scopes win over earlier ones.
        return new Snapshot(this, [Load(SettingsScopes.Global), .. (scopes ?? []).Select(Load)]);
    }

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => GetSnapshot();

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken) =>
        GetUpdaterAsync([SettingsScopes.Global], null, cancellationToken);

    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) =>
        GetUpdaterForGlobalScopeAsync(cancellationToken);

    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, object source, CancellationToken cancellationToken)
    {
        var scope = scopes.Last();
        // The global scope has a single layer. Any other scope keeps global as layer 0 for reads,
        // while writes go only to the last layer.
        JsonObject[] layers = scope.Id == null ? [Load(scope)] : [Load(SettingsScopes.Global), Load(scope)];
        return Task.FromResult<IGlobalAppSettingsUpdater>(new Updater(this, scope, layers));
    }

    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
    {
        lock (_subscribers)
            _subscribers.Add(onChanged);
        return Disposable.Create(() =>
        {
            lock (_subscribers)
                _subscribers.Remove(onChanged);
        });
    }

    /// <summary>
    /// A relative DataDir, including the default "data", is resolved against the process's current
    /// directory.
    /// </summary>
    private string DataDir => Path.GetFullPath(_configuration["DataDir"] ?? "data");

    private string GetPath(SettingsScope scope) => Path.Combine(DataDir, "settings", scope.FileName + ".json");

    private JsonObject Load(SettingsScope scope)
    {
        lock (_syncRoot)
        {
            var path = GetPath(scope);
            // A missing file reads as an empty object. Property names are matched
            // case-insensitively.
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path), NodeOptions)!.AsObject() : new JsonObject(NodeOptions);
        }
    }

    private void Save(SettingsScope scope, JsonObject values)
    {
        lock (_syncRoot)
        {
            var path = GetPath(scope);
            // The settings folder is created on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, values.ToJsonString(JsonStore.Options));
        }

        // Subscribers are copied under the lock and called outside it, so a callback can subscribe
        // or unsubscribe without deadlocking. Each one gets a new global-only snapshot.
        Action<IGlobalAppSettingsSnapshot>[] subscribers;
        lock (_subscribers)
            subscribers = _subscribers.ToArray();
        foreach (var subscriber in subscribers)
            subscriber(GetSnapshot());
    }

    private class Snapshot(GlobalAppSettings owner, JsonObject[] layers) : IGlobalAppSettingsSnapshot
    {
        protected JsonObject[] Layers => layers;

        protected GlobalAppSettings Owner => owner;

        public T Get<T>(string key)
        {
            foreach (var layer in layers.Reverse())
            {
                if (Find(layer, key) is { } node)
                    return node.Deserialize<T>(JsonStore.Options);
            }

            // Dotted keys map to configuration paths, so "workTime.customWorkTime" is looked up as
            // "workTime:customWorkTime".
            var section = owner._configuration.GetSection(key.Replace('.', ':'));
            return section.Exists() ? section.Get<T>() : default;
        }

        /// <summary>
        /// When no layer or configuration sets it, the type is "ManicTime".
        /// </summary>
        public string AuthenticationType() => Get<string>("authenticationType") ?? "ManicTime";

        /// <summary>
        /// An unset value reads as false.
        /// </summary>
        public bool MultitenancyEnabled() => Get<bool>("multitenancyEnabled");

        public string DataDir() => owner.DataDir;

        private static JsonNode Find(JsonObject root, string key)
        {
            JsonNode node = root;
            foreach (var part in key.Split('.'))
            {
                // A missing part, a non-object step or an explicit JSON null ends the search, so a
                // null value falls through to lower layers.
                if (node is not JsonObject obj || !obj.TryGetPropertyValue(part, out node) || node == null)
                    return null;
            }

            return node;
        }
    }

    private class Updater(GlobalAppSettings owner, SettingsScope scope, JsonObject[] layers)
        : Snapshot(owner, layers), IGlobalAppSettingsUpdater
    {
        private Updater _global;

        private JsonObject Values => Layers[^1];

        /// <summary>
        /// Created lazily over the same layer-0 object as this updater, so global edits made
        /// through it are visible in this updater's Get.
        /// </summary>
        public IGlobalAppSettingsUpdater Global => scope.Id == null ? this : _global ??= new Updater(Owner, SettingsScopes.Global, [Layers[0]]);

        public void Set<T>(string key, T value)
        {
            var parts = key.Split('.');
            var obj = Values;
            // A missing or non-object intermediate value is replaced by an empty object, which
            // overwrites any scalar stored there.
            foreach (var part in parts[..^1])
            {
                if (obj[part] is not JsonObject child)
                    obj[part] = child = new JsonObject(NodeOptions);
                obj = child;
            }

            obj[parts[^1]] = JsonSerializer.SerializeToNode(value, JsonStore.Options);
        }

        /// <summary>
        /// Only top-level keys can be removed.
        /// </summary>
        public void Delete(string rootKey) => Values.Remove(rootKey);

        /// <summary>
        /// The keys are copied, so Delete can be called while iterating the result.
        /// </summary>
        public IEnumerable<string> GetAllRootKeys() => Values.Select(a => a.Key).ToArray();

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            // The global scope is written before this scope.
            _global?.CommitAsync(cancellationToken);
            Owner.Save(scope, Values);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}
