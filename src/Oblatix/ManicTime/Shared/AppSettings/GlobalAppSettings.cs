/*
 * Server settings are layered: IConfiguration at the base, then JSON files under DataDir/Settings,
 * with Global.json for the global scope and Type/Id.json for other scopes. One semaphore lets a
 * single updater exist at a time, until it is disposed. CommitAsync writes the scope's whole file,
 * then hands a fresh snapshot to every subscriber. CurrentScopes is an AsyncLocal, so each async
 * flow carries its own user scopes.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A stored settings layer: the global scope, or another scope such as a user's ("User", id).
/// </summary>
public record SettingsScope(string Type, string Id);

public interface IGlobalAppSettingsSnapshot
{
    T? Get<T>(string key);
}

public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    void Set(string key, object? value);

    void Delete(string rootKey);

    string[] GetAllRootKeys();

    Task CommitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Settings of the server in layers: appsettings.json and the command line at the base, then the
/// global scope and other scopes stored as JSON files under DataDir/Settings. A snapshot reads the
/// top-most layer that holds a key; an updater edits one stored scope.
/// </summary>
public class GlobalAppSettings
{
    /// <summary>
    /// Stored names are camel-case and nulls are omitted; on reading, collections are replaced
    /// rather than merged into.
    /// </summary>
    internal static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
    });

    /// <summary>
    /// The scopes of the current user context, layered over the global scope.
    /// </summary>
    public static readonly AsyncLocal<SettingsScope[]?> CurrentScopes = new();

    private readonly IConfiguration _configuration;
    /// <summary>
    /// A single permit shared by every updater, released only by Updater.Dispose, so each updater
    /// must be disposed before the next one can be had.
    /// </summary>
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();

    public GlobalAppSettings(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Layers the given scopes, or else those of the current user context, over the global scope.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[]? scopes = null, bool includeCurrentScopes = true)
    {
        // Scopes are reversed so the innermost is searched first, and the global file comes last.
        // Example: scopes [Team 3, User 7] give User/7.json, Team/3.json, Global.json. An explicit
        // empty array means global only, since ?? replaces only null.
        var layers = (scopes ?? (includeCurrentScopes ? CurrentScopes.Value : null) ?? []).Reverse().Select(Load).Append(Load(null)).ToArray();
        return new Snapshot(_configuration, layers);
    }

    /// <summary>
    /// Same as GetSnapshot, but by default it leaves out the current context's scopes.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(SettingsScope[]? scopes = null, bool includeCurrentScopes = false)
    {
        return GetSnapshot(scopes, includeCurrentScopes);
    }

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken)
    {
        return GetScopeUpdaterAsync(null, cancellationToken);
    }

    /// <summary>
    /// Edits the innermost scope of the current user context, or the global scope without one.
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken)
    {
        // With no context or an empty scope array, LastOrDefault gives null and the global scope
        // is edited.
        return GetScopeUpdaterAsync(CurrentScopes.Value?.LastOrDefault(), cancellationToken);
    }

    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, CancellationToken cancellationToken = default)
    {
        // Single throws unless exactly one scope is given.
        return GetScopeUpdaterAsync(scopes.Single(), cancellationToken);
    }

    private async Task<IGlobalAppSettingsUpdater> GetScopeUpdaterAsync(SettingsScope? scope, CancellationToken cancellationToken)
    {
        // The lock is taken before the file is loaded, so the updater starts from the latest
        // committed state; a cancelled wait throws without taking the lock.
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Updater(this, scope);
    }

    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
    {
        lock (_subscribers)
        {
            _subscribers.Add(onChanged);
        }
        return new Subscription(() =>
        {
            lock (_subscribers)
            {
                _subscribers.Remove(onChanged);
            }
        });
    }

    private string GetPath(SettingsScope? scope)
    {
        // The data folder comes from the base layer alone.
        var fileName = scope == null ? "Global.json" : Path.Combine(scope.Type, scope.Id + ".json");
        return Path.Combine(new Snapshot(_configuration, []).DataDir(), "Settings", fileName);
    }

    private JObject Load(SettingsScope? scope)
    {
        var path = GetPath(scope);
        // A missing file is an empty layer; each snapshot reads the files afresh.
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
    }

    private sealed class Subscription(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }

    private class Snapshot : IGlobalAppSettingsSnapshot
    {
        private readonly IConfiguration _configuration;
        private readonly JObject[] _layers;

        public Snapshot(IConfiguration configuration, JObject[] layers)
        {
            _configuration = configuration;
            _layers = layers;
        }

        public T? Get<T>(string key)
        {
            foreach (var layer in _layers)
            {
                // SelectToken treats the key as a JSON path, so "storage.provider" finds the
                // provider property inside the storage object.
                var token = layer.SelectToken(key);
                if (token != null)
                {
                    // Any token stops the search, including the explicit null that Set writes,
                    // which then hides lower layers and gives default.
                    return token.ToObject<T>(Serializer);
                }
            }

            // Configuration keys use colons, so "storage.provider" becomes "storage:provider".
            var section = _configuration.GetSection(key.Replace('.', ':'));
            return section.Exists() ? section.Get<T>() : default;
        }
    }

    private sealed class Updater : Snapshot, IGlobalAppSettingsUpdater
    {
        private readonly GlobalAppSettings _owner;
        private readonly SettingsScope? _scope;
        private readonly JObject _values;
        private bool _disposed;

        /// <summary>
        /// The scope file is loaded once, and that object is the updater's only layer: Get sees
        /// uncommitted Sets, then falls back to configuration, never to other scopes.
        /// </summary>
        public Updater(GlobalAppSettings owner, SettingsScope? scope) : this(owner, scope, owner.Load(scope))
        {
        }

        private Updater(GlobalAppSettings owner, SettingsScope? scope, JObject values) : base(owner._configuration, [values])
        {
            _owner = owner;
            _scope = scope;
            _values = values;
        }

        public void Set(string key, object? value)
        {
            // Missing or non-object intermediate parts become objects: Set("a.b", 1) on {"a": 5}
            // gives {"a": {"b": 1}}.
            var parts = key.Split('.');
            var parent = _values;
            foreach (var part in parts[..^1])
            {
                if (parent[part] is not JObject child)
                {
                    parent[part] = child = new JObject();
                }
                parent = child;
            }
            parent[parts[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value, Serializer);
        }

        public void Delete(string rootKey)
        {
            // Removes only a top-level property; a dotted key is taken as a literal name.
            _values.Remove(rootKey);
        }

        public string[] GetAllRootKeys()
        {
            return _values.Properties().Select(a => a.Name).ToArray();
        }

        public async Task CommitAsync(CancellationToken cancellationToken)
        {
            var path = _owner.GetPath(_scope);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The whole scope object replaces the file while the lock is still held.
            await File.WriteAllTextAsync(path, _values.ToString(), cancellationToken).ConfigureAwait(false);

            Action<IGlobalAppSettingsSnapshot>[] subscribers;
            lock (_owner._subscribers)
            {
                // Callbacks run over a copy outside the lock, so a callback that subscribes or
                // unsubscribes does not change the list being iterated.
                subscribers = _owner._subscribers.ToArray();
            }
            // This snapshot includes the current context's scopes, not only the committed one.
            var snapshot = _owner.GetSnapshot();
            foreach (var subscriber in subscribers)
            {
                subscriber(snapshot);
            }
        }

        public void Dispose()
        {
            // Releasing only once keeps the semaphore from admitting two updaters.
            if (!_disposed)
            {
                _disposed = true;
                _owner._updateLock.Release();
            }
        }
    }
}
