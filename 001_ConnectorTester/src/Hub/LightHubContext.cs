/*
 * The Connector Tester's own light hub. It loads its settings from appsettings.json (the file
 * Save writes), keeps its storage in a Storage folder beside that file, holds the active
 * connectors, and registers, reads and writes handles through them. Every log message goes out
 * on Logs and every handle change on HandleChanges. It has no connector, handle or session
 * manager and no real-time publisher.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using GarteBex.Immersive.Hub;
using GarteBex.Immersive.Hub.Configuration;
using GarteBex.Immersive.Hub.Connectors;
using GarteBex.Immersive.Hub.Diagnostics;
using GarteBex.Immersive.Hub.Handles;
using GarteBex.Immersive.Hub.IO;
using GarteBex.Immersive.Hub.Logs;
using GarteBex.Immersive.Hub.Realtime;
using GarteBex.Immersive.Hub.Sessions;

namespace ConnectorTester;

/// <summary>
/// Keeps each registered path in _handles with the connector that accepted it. RegisterHandle fills
/// that map, NotifyHandleChanged updates the kept handle from a snapshot, GetHandlesSnapshots reads
/// it back, and WriteValue routes to that connector while it is still active.
/// </summary>
public sealed class LightHubContext : IHubContext, IHubDiagnostics
{
    private readonly string _settingsPath;
    private readonly List<IConnector> _connectors = [];
    /// <summary>
    /// Keys compare ordinally, so paths that differ only in letter case are separate handles;
    /// registering a path again replaces the earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Handle Handle, IConnector Connector)> _handles = new(StringComparer.Ordinal);
    /// <summary>
    /// One slot per origin kind and name: a newer message from the same origin overwrites the older
    /// one, and a session's Id is not part of the key.
    /// </summary>
    private readonly ConcurrentDictionary<(LogOriginKind, string?), LogMessage> _lastLogs = new();
    private readonly SimpleSubject<LogMessage> _logs = new();
    private readonly SimpleSubject<HandleSnapshot> _handleChanges = new();

    public LightHubContext(string? settingsPath = null)
    {
        // The path is made absolute once, here, so a relative path resolves against the current
        // directory at construction; Save's default target and the Storage folder both derive from
        // it.
        _settingsPath = Path.GetFullPath(settingsPath ?? Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        HubSettings = new HubSettings();
        // Without the file the defaults stay; a file holding the JSON literal null also keeps
        // them, while malformed JSON throws out of the constructor.
        if (File.Exists(_settingsPath))
        {
            using var input = File.OpenRead(_settingsPath);
            HubSettings = JsonSerializer.Deserialize<HubSettings>(input) ?? HubSettings;
        }
        StorageService = new StorageService(Path.Combine(Path.GetDirectoryName(_settingsPath)!, "Storage"));
    }

    public event Action<IConnector>? ConnectorAdded;

    public event Action<IConnector>? ConnectorRemoved;

    public HubSettings HubSettings { get; }

    public IStorageService StorageService { get; }

    public HubStatus Status => HubStatus.Connected;

    public IRealtimeEventPublisher RealtimeEventPublisher => null!;

    public IConnectorsManager ConnectorsManager => null!;

    public IHandlesManager HandlesManager => null!;

    public ISessionsManager SessionsManager => null!;

    public IObservable<LogMessage> Logs => _logs;

    public IObservable<HandleSnapshot> HandleChanges => _handleChanges;

    public string Version => typeof(LightHubContext).Assembly.GetName().Version?.ToString() ?? string.Empty;

    public NetSpeed NetSpeed { get; } = new();

    public IReadOnlyList<IConnector> ActiveConnectors
    {
        // Returns a copy taken under the lock, so callers can enumerate it while other threads add
        // or remove connectors.
        get { lock (_connectors) return _connectors.ToArray(); }
    }

    public void Save(string? path = null)
    {
        var file = Path.GetFullPath(path ?? _settingsPath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var output = new FileStream(file, FileMode.Create, FileAccess.Write);
        HubSettings.Serialize(HubSettings, output);
    }

    public static string SerializeConnectorForHub(ConnectorDefinition definition) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(definition, Newtonsoft.Json.Formatting.Indented);

    public void AddConnector(IConnector connector)
    {
        // The event is raised after the lock is released; adding the same connector twice lists it
        // twice and raises the event twice.
        lock (_connectors) _connectors.Add(connector);
        ConnectorAdded?.Invoke(connector);
    }

    public void RemoveConnector(IConnector connector)
    {
        bool removed;
        lock (_connectors) removed = _connectors.Remove(connector);
        if (removed) ConnectorRemoved?.Invoke(connector);
    }

    public void AddStateMessage(LogMessage message, object? data = null)
    {
        // data is ignored; the message is stored as its origin's latest before observers of Logs
        // receive it.
        _lastLogs[(message.Origin.Kind, message.Origin.Name)] = message;
        _logs.OnNext(message);
    }

    public LogMessage TryGetLastLog(IConnector c) => _lastLogs.GetValueOrDefault((LogOriginKind.Connector, c.Name))!;

    public LogMessage TryGetLastLog(ISession s) => _lastLogs.GetValueOrDefault((LogOriginKind.Session, s.Name))!;

    /// <summary>
    /// The first active connector whose CanHandle accepts the path registers it; its initial
    /// snapshot is applied to the kept handle and pushed to HandleChanges.
    /// </summary>
    public HandleRegistrationResult RegisterHandle(string path)
    {
        var handle = new Handle(path);
        // Connectors are tried in the order they were added, so when several accept a path the
        // earliest added one wins.
        var connector = ActiveConnectors.FirstOrDefault(c => c.CanHandle(handle));
        if (connector is null)
            return new HandleRegistrationResult { Message = $"Aucun connecteur actif n'accepte le path '{path}'." };

        // Only the first response counts; when the connector returns none, the refusal below
        // carries an empty reason and a null ConnectorResponse.
        var response = connector.HandleHandles([handle]).FirstOrDefault();
        if (response is not { IsRegistrationSucceeded: true })
            return new HandleRegistrationResult { Message = $"'{path}' refusé par {connector.Name} : {response?.Message}", ConnectorResponse = response };

        // The snapshot is applied before the handle is stored, so a stored handle always carries
        // its initial state. Without a snapshot the handle stays as constructed and nothing is
        // pushed.
        response.TryApplyInitialSnapshot(handle);
        _handles[path] = (handle, connector);
        if (response.InitialSnapshot is { } snapshot) _handleChanges.OnNext(snapshot);
        return new HandleRegistrationResult { IsSuccessful = true, Message = $"'{path}' enregistré par {connector.Name} ({response.HandleStatus}).", ConnectorResponse = response };
    }

    public void RegisterForChange(ISession session, IEnumerable<HandleRegistrationRequest> handleRequests)
    {
        // Each path goes through RegisterHandle in turn; the session is not used and the results
        // are dropped.
        foreach (var request in handleRequests) RegisterHandle(request.Path);
    }

    public void NotifyHandleChanged(HandleSnapshot handle)
    {
        // A snapshot for an unregistered path is still pushed to HandleChanges but is not kept.
        // SupportStatus is not copied onto the kept handle here.
        if (_handles.TryGetValue(handle.Path, out var registered))
        {
            var kept = registered.Handle;
            kept.Value = handle.Value!;
            kept.Status = handle.Status;
            kept.ChangeDate = handle.ChangeDate;
            kept.HandledDate = handle.HandledDate;
            kept.StatusMessage = handle.StatusMessage!;
            kept.Failures = handle.Failures!;
        }
        _handleChanges.OnNext(handle);
    }

    public IEnumerable<HandleSnapshot> GetHandlesSnapshots(IEnumerable<string> paths)
    {
        // Runs lazily at enumeration and skips unregistered paths: asking for [a, b] with only b
        // registered yields one snapshot.
        foreach (var path in paths)
            if (_handles.TryGetValue(path, out var registered))
            {
                var h = registered.Handle;
                yield return new HandleSnapshot(h.Path, h.Value, h.Status, h.ChangeDate, h.HandledDate, h.StatusMessage, h.Failures);
            }
    }

    /// <summary>
    /// The connector holding the path writes; otherwise the first active connector accepting it.
    /// </summary>
    public Task<WriteValueResult> WriteValue(string path, string value)
    {
        var active = ActiveConnectors;
        // Example: a path registered by connector A, which was then removed, goes to the first
        // active connector whose CanHandle accepts a fresh Handle for it, while _handles still
        // names A.
        var connector = _handles.TryGetValue(path, out var registered) && active.Contains(registered.Connector)
            ? registered.Connector
            : active.FirstOrDefault(c => c.CanHandle(new Handle(path)));
        if (connector is null)
            return Task.FromResult(new WriteValueResult
            {
                Status = WriteValueResultStatus.NoConnectorFound,
                ExceptionMessage = $"Aucun connecteur actif n'accepte le path '{path}'."
            });
        return connector.WriteValue(path, value);
    }
}
