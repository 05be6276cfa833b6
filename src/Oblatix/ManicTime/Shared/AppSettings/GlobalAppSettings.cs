using System.Diagnostics;
using System.Reactive.Disposables;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A scope of settings: the global one, or one of a kind and id such as ("User", "5").
/// </summary>
public record SettingsScope(string Type, string Id)
{
    public static readonly SettingsScope Global = new("Global", null);

    /// <summary>
    /// Examples: ("User", "5") gives "User/5" and Global gives "Global". The name is one property
    /// of the JSON root and is not split as a key.
    /// </summary>
    public string Name => Id == null ? Type : Type + "/" + Id;
}

public static class SettingsScopes
{
    /// <summary>
    /// Holds only the user's scope; the global scope is not added as a fallback.
    /// </summary>
    public static SettingsScope[] User(int userId) => [new SettingsScope("User", userId.ToString())];
}

public interface IGlobalAppSettingsSnapshot
{
    string DataDir();

    /// <summary>
    /// Reads a value by its key path; '/' and '.' both separate levels. A missing value gives default.
    /// </summary>
    T Get<T>(string key);
}

public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    void Set(string key, object value);

    void Delete(string key);

    IEnumerable<string> GetAllRootKeys();

    Task CommitAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Settings kept as JSON in the data folder (settings.json), one object per scope. Snapshots read,
/// updaters change a copy and CommitAsync writes it; subscribers are told after each commit.
/// </summary>
public class GlobalAppSettings
{
    private readonly string _dataDir;
    private readonly string _file;
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = [];
    private JObject _scopes;

    public GlobalAppSettings(string dataDir)
    {
        // Made absolute at once, so a later change of the working folder does not move the
        // settings file.
        _dataDir = Path.GetFullPath(dataDir);
        _file = Path.Combine(_dataDir, "settings.json");
        // A missing file starts from an empty object. A file that is not valid JSON throws here.
        _scopes = File.Exists(_file) ? JObject.Parse(File.ReadAllText(_file)) : new JObject();
    }

    public bool IsDebugging => Debugger.IsAttached;

    public IGlobalAppSettingsSnapshot GetSnapshot() => GetSnapshotForGlobalScope();

    /// <summary>
    /// The snapshot keeps the object current at this moment. Commit replaces that object instead of
    /// changing it, so older snapshots keep their old values.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => new Snapshot(this, [SettingsScope.Global], _scopes);

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync([SettingsScope.Global], null, cancellationToken);

    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(IEnumerable<SettingsScope> scopes = null, DateTime? when = null,
        CancellationToken cancellationToken = default)
    {
        // Only one updater exists at a time. The lock is held until that updater is disposed, not
        // when it commits.
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Null scopes mean Global. The updater edits a deep copy, so readers never see changes
        // that are not committed.
        return new Updater(this, scopes?.ToArray() ?? [SettingsScope.Global], (JObject)_scopes.DeepClone());
    }

    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
    {
        lock (_subscribers)
        {
            _subscribers.Add(onChanged);
        }

        return Disposable.Create(() =>
        {
            lock (_subscribers)
            {
                _subscribers.Remove(onChanged);
            }
        });
    }

    private void Commit(JObject scopes)
    {
        // The file is written before _scopes is swapped. If the write throws, readers keep the
        // previous settings.
        Directory.CreateDirectory(_dataDir);
        File.WriteAllText(_file, scopes.ToString(Formatting.Indented));
        _scopes = scopes;
        Action<IGlobalAppSettingsSnapshot>[] subscribers;
        lock (_subscribers)
        {
            // Subscribers are copied and called outside the lock, so a callback may subscribe or
            // unsubscribe without deadlock.
            subscribers = _subscribers.ToArray();
        }

        foreach (var subscriber in subscribers)
        {
            // Each subscriber gets a global snapshot of the new settings.
            subscriber(GetSnapshot());
        }
    }

    /// <summary>
    /// "a.b/c" splits into ["a", "b", "c"], so a name containing '.' or '/' cannot be a single
    /// level.
    /// </summary>
    private static string[] SplitKey(string key) => key.Split('/', '.');

    private class Snapshot(GlobalAppSettings owner, SettingsScope[] scopes, JObject all) : IGlobalAppSettingsSnapshot
    {
        protected readonly GlobalAppSettings Owner = owner;
        protected readonly SettingsScope[] Scopes = scopes;
        protected readonly JObject All = all;

        public string DataDir() => Owner._dataDir;

        public T Get<T>(string key)
        {
            // The first scope that holds the key wins, so a user scope can override the global one.
            foreach (var scope in Scopes)
            {
                JToken token = All[scope.Name];
                foreach (var part in SplitKey(key))
                {
                    // A missing level or a non-object value turns the rest of the walk into null.
                    token = (token as JObject)?[part];
                }

                // An explicit JSON null counts as missing, so the next scope or default is used.
                if (token != null && token.Type != JTokenType.Null)
                {
                    return token.ToObject<T>();
                }
            }

            return default;
        }
    }

    private class Updater(GlobalAppSettings owner, SettingsScope[] scopes, JObject all) : Snapshot(owner, scopes, all), IGlobalAppSettingsUpdater
    {
        private bool _disposed;

        /// <summary>
        /// Writes always go to the first scope. Its object is created on first use, even by Delete.
        /// </summary>
        private JObject Root => (JObject)(All[Scopes[0].Name] ??= new JObject());

        public void Set(string key, object value)
        {
            var parts = SplitKey(key);
            var parent = Root;
            foreach (var part in parts[..^1])
            {
                // A level that holds a value and not an object is replaced by an empty object.
                parent = (JObject)(parent[part] as JObject ?? (parent[part] = new JObject()));
            }

            // Setting null stores a JSON null, which readers treat as missing.
            parent[parts[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        public void Delete(string key)
        {
            var parts = SplitKey(key);
            var parent = Root;
            foreach (var part in parts[..^1])
            {
                parent = parent[part] as JObject;
                if (parent == null)
                {
                    // A missing path is not an error; nothing is removed.
                    return;
                }
            }

            parent.Remove(parts[^1]);
        }

        /// <summary>
        /// Returns a copy, so the caller may delete keys while iterating.
        /// </summary>
        public IEnumerable<string> GetAllRootKeys() => Root.Properties().Select(p => p.Name).ToArray();

        public Task CommitAsync(CancellationToken cancellationToken = default)
        {
            // The clone lets the updater keep editing without changing what was committed. The
            // updater's lock stays held.
            Owner.Commit((JObject)All.DeepClone());
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Releasing twice would throw, because the semaphore allows at most 1, and could let
            // two updaters in.
            if (!_disposed)
            {
                _disposed = true;
                Owner._updateLock.Release();
            }
        }
    }
}

public static class GlobalAppSettingsSnapshotExtensions
{
    public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot) => Path.Combine(snapshot.DataDir(), "Logs");

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<DateTime?>("minActivityDate");

    /// <summary>
    /// "ManicTime" (user names and passwords), "Windows" or "OpenIdConnect".
    /// </summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string>("authentication/type") ?? "ManicTime";

    /// <summary>
    /// A missing setting reads as false.
    /// </summary>
    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("multitenancy/enabled");
}
