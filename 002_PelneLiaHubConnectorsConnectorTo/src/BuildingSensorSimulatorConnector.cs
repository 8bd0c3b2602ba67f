/*
 * Polls a building sensor simulator over HTTP and turns its device list into handle snapshots that
 * carry a value, a status and a message. OnConnect parses the settings, builds the HttpClient and
 * runs a first collection before it starts a background loop that repeats the collection at the
 * configured interval. Each collection replaces the whole cache under _sync, then re-evaluates
 * every registered handle and notifies only those whose snapshot changed. Writes share the
 * _requests semaphore with collection and shutdown, so only one HTTP exchange runs at a time. Each
 * write is confirmed by an immediate re-collection of the same device.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GarteBex.Immersive.Hub.Connectors;
using GarteBex.Immersive.Hub.Handles;

namespace PelneLia.Hub.Connectors.ConnectorToBuildingSensorSimulator;

/// <summary>
/// Connector for the building sensor simulator HTTP API.
/// </summary>
[ConnectorMetadata(Name = "Building Sensor", DefaultDescription = "Exemple pédagogique : capteurs de bâtiment, ascenseur et garage.", UsedProtocol = "HTTP/JSON")]
[ConnectorDefaults(DefaultName = "BuildingSensor", Pattern = "BuildingSensor://", ConnectionString = "http://localhost:5064/", Description = "Capteurs du simulateur de bâtiment")]
[ConnectorProperty("PollIntervalSeconds", DisplayName = "Collecte (secondes)", DefaultValue = "2", Description = "Une seule lecture groupée pour tous les handles ; de 1 à 3600 secondes.", Order = 1)]
[ConnectorProperty("RequestTimeoutSeconds", DisplayName = "Délai maximal HTTP (secondes)", DefaultValue = "5", Description = "De 1 à 60 secondes.", Order = 2)]
[ConnectorProperty("StaleAfterSeconds", DisplayName = "Ancienneté tolérée (secondes)", DefaultValue = "30", Description = "Une mesure plus ancienne devient Unreachable ; de 5 à 86400 secondes.", Order = 3)]
public sealed class BuildingSensorSimulatorConnector : ConnectorBase, IDisposable
{
    /// <summary>
    /// When set, supplies the message handler for the HttpClient built in OnConnect; otherwise a
    /// handler with redirects disabled is used.
    /// </summary>
    internal Func<HttpMessageHandler>? HandlerFactory { get; set; }
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Guards _registered, _cache, _online and _collectedAt, which the poll loop, registration,
    /// reads and writes all share.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Serializes connect and disconnect, and therefore Dispose, so start and teardown never
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1);
    /// <summary>
    /// Allows one HTTP exchange at a time across polling and writes; StopCoreAsync also takes it,
    /// so the client is never disposed mid-request.
    /// </summary>
    private readonly SemaphoreSlim _requests = new(1);
    private readonly Dictionary<string, Registration> _registered = new(StringComparer.Ordinal);
    private ConnectorSettings? _settings;
    private HttpClient? _http;
    private CancellationTokenSource? _stop;
    private Task? _worker;
    /// <summary>
    /// _ready means the lifecycle is started, _online means the last collection succeeded; a
    /// connected connector can be offline between failed polls.
    /// </summary>
    private bool _online, _ready, _disposed;
    private Dictionary<SensorPath, SourceValue> _cache = [];
    private DateTime _collectedAt;
    /// <summary>
    /// Time source for the staleness check and the collection timestamp.
    /// </summary>
    internal TimeProvider Clock { get; set; } = TimeProvider.System;
    private string? _lastError;
    public BuildingSensorSimulatorConnector() { Name = "BuildingSensor"; Pattern = "BuildingSensor://"; ConnectionString = "http://localhost:5064/"; }
    /// <summary>
    /// Matches case-insensitively on the prefix; before the first connect there are no settings, so
    /// the prefix is derived from Pattern.
    /// </summary>
    public override bool OnCanHandle(IHandle handle) => handle.Path?.StartsWith(_settings?.Prefix ?? SensorPath.Prefix(Pattern), StringComparison.OrdinalIgnoreCase) == true;
    public override async Task<bool> OnConnect()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Connecting again while already started is a no-op that reports success.
            if (_ready) return true;
            _settings = ConnectorSettings.Parse(ConnectionString, Pattern, Definition);
            _stop = new CancellationTokenSource();
            // The base address and timeout come from the connection string, so a change to it
            // takes effect only on the next connect.
            _http = new HttpClient(HandlerFactory?.Invoke() ?? new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = _settings.BaseUri, Timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds) };
            // The first collection runs before _ready is set, so a failure here aborts the connect
            // instead of leaving a started connector with an empty cache.
            await RefreshNowAsync(_stop.Token).ConfigureAwait(false);
            _ready = true;
            // Paths registered before a disconnect are announced again, because the base
            // disconnect may have dropped them.
            lock (_sync) foreach (var path in _registered.Keys) AddHandlePathIfNeeded(path);
            _worker = RunAsync(_stop.Token);
            // Counts distinct device ids, because one device can contribute several variable
            // paths.
            AddStateMessage($"Connecté au simulateur : {_cache.Keys.Select(k => k.DeviceId).Distinct().Count()} équipements. Collecte groupée toutes les {_settings.PollSeconds} secondes.");
            return true;
        }
        catch (Exception exception) { await StopCoreAsync().ConfigureAwait(false); ReportUnavailable(exception); return false; }
        finally { _lifecycle.Release(); }
    }
    private async Task RunAsync(CancellationToken cancellation)
    {
        try
        {
            while (true)
            {
                // Waits before refreshing because OnConnect has already done the first collection.
                await Task.Delay(TimeSpan.FromSeconds(_settings!.PollSeconds), cancellation).ConfigureAwait(false);
                // Status is touched only while not cancelled, so a stop in progress does not
                // report Connected or WorkingError.
                try { await RefreshNowAsync(cancellation).ConfigureAwait(false); if (!cancellation.IsCancellationRequested) Status = GarteBex.Immersive.Hub.Connectors.Status.Connected; }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
                catch (Exception exception) { if (!cancellation.IsCancellationRequested) { Status = GarteBex.Immersive.Hub.Connectors.Status.WorkingError; ReportUnavailable(exception); } }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }
    public override async Task<bool> OnDisconnect()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try { await StopCoreAsync().ConfigureAwait(false); lock (_sync) _online = false; PublishRegistered("Connecteur déconnecté."); await base.OnDisconnect().ConfigureAwait(false); AddStateMessage("Connecteur arrêté ; aucune collecte en arrière-plan."); return true; }
        finally { _lifecycle.Release(); }
    }
    private async Task StopCoreAsync()
    {
        // Cancelling first makes the loop exit at its next delay or request; awaiting the worker
        // guarantees it has ended before its resources are freed.
        _ready = false; _stop?.Cancel();
        if (_worker is not null) await _worker.ConfigureAwait(false);
        // Waiting on _requests lets an in-flight write finish before the client and token source
        // are disposed.
        await _requests.WaitAsync().ConfigureAwait(false);
        try { _worker = null; _http?.Dispose(); _http = null; _stop?.Dispose(); _stop = null; }
        finally { _requests.Release(); }
    }
    public override IEnumerable<HandleRegistrationResponse> HandleHandles(IEnumerable<IHandle> handles)
    {
        var results = new List<HandleRegistrationResponse>();
        lock (_sync)
        {
            foreach (var handle in handles)
            {
                var result = HandleRegistrationResponse.FromHandle(handle, false);
                try
                {
                    // Registration needs a successful collection, because paths are validated
                    // against the last inventory.
                    if (!_ready || !_online) throw new InvalidOperationException("Connecter le simulateur avant d’enregistrer ses handles.");
                    var path = SensorPath.Parse(handle.Path, _settings!.Prefix);
                    if (!_cache.ContainsKey(path)) throw new FormatException("Équipement ou variable inconnu dans le dernier inventaire.");
                    var existed = _registered.TryGetValue(handle.Path, out var previous);
                    // On re-registration the previous snapshot is passed along, so its value
                    // survives if the source has since dropped the path.
                    var snapshot = Snapshot(handle.Path, path, previous?.Snapshot);
                    _registered[handle.Path] = new(path, snapshot);
                    AddHandlePathIfNeeded(handle.Path);
                    result.IsRegistrationSucceeded = true;
                    result.HaveBeenAlreadyRegistredBefore = existed;
                    result.SupportStatus = SupportStatus.Known;
                    result.HandleStatus = snapshot.Status;
                    result.InitialValue = snapshot.Value;
                    result.InitialSnapshot = snapshot;
                    result.StatusMessage = snapshot.StatusMessage;
                    result.Message = "Handle enregistré.";
                }
                catch (Exception exception) when (exception is FormatException or InvalidOperationException)
                {
                    result.SupportStatus = SupportStatus.Failed;
                    result.HandleStatus = HandleStatus.SpecificError;
                    result.Message = result.StatusMessage = exception.Message;
                    // Only FormatException and InvalidOperationException become a 400 response;
                    // any other exception escapes the whole batch.
                    result.Code = 400;
                    AddWarningStateMessage($"Enregistrement refusé pour {handle.Path} : {exception.Message}");
                }
                results.Add(result);
            }
        }
        return results;
    }
    /// <summary>
    /// Returns the snapshot stored at the last publish, or null for a path that was never
    /// registered.
    /// </summary>
    public override HandleSnapshot? GetHandle(string path, DateTime? date = null) { lock (_sync) return _registered.TryGetValue(path, out var registered) ? registered.Snapshot : null; }
    internal async Task RefreshNowAsync(CancellationToken cancellation = default)
    {
        await _requests.WaitAsync(cancellation).ConfigureAwait(false);
        try { await CollectAsync(cancellation).ConfigureAwait(false); }
        finally { _requests.Release(); }
    }
    private async Task CollectAsync(CancellationToken cancellation)
    {
        // Any non-success HTTP status, malformed JSON or null body fails the whole collection and
        // leaves the previous cache untouched.
        using var response = await _http!.GetAsync("api/Devices", cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var devices = await response.Content.ReadFromJsonAsync<List<DeviceDto>>(JsonOptions, cancellation).ConfigureAwait(false) ?? throw new JsonException("L’API doit retourner une liste JSON d’équipements.");
        var values = new Dictionary<SensorPath, SourceValue>();
        var devicesSeen = new HashSet<int>();
        foreach (var device in devices)
        {
            // Ids must be positive and unique; one bad device rejects the entire response, not
            // just that device.
            if (device.Id <= 0 || !devicesSeen.Add(device.Id)) throw new JsonException("Identifiant d’équipement invalide ou dupliqué.");
            if (device.Variables is { Count: > 0 })
                foreach (var variable in device.Variables)
                {
                    var path = SensorPath.Parse($"{_settings!.Prefix}{device.Id}/{variable.Name}", _settings.Prefix);
                    if (!values.TryAdd(path, new SourceValue(variable.Value, variable.TimestampUtc?.UtcDateTime, variable.Unit, device.Type))) throw new JsonException("Variable dupliquée dans un équipement.");
                }
            else values.Add(new SensorPath(device.Id, "value"), new SourceValue(device.Value, device.TimestampUtc?.UtcDateTime, device.Unit, device.Type));
        }
        // A refresh cancelled by a stop must not overwrite the cache after the stop began.
        cancellation.ThrowIfCancellationRequested();
        lock (_sync)
        {
            // The new dictionary is swapped in whole, so readers see either the old inventory or
            // the new one.
            _cache = values;
            _collectedAt = Clock.GetUtcNow().UtcDateTime;
            _online = true;
        }
        // Notifications run after the lock is released, although PublishRegistered takes the lock
        // again to rebuild snapshots.
        PublishRegistered();
        // The recovery message is logged once per outage, because ReportUnavailable sets
        // _lastError only on a new error text.
        if (_lastError is not null) { _lastError = null; AddStateMessage("Communication rétablie ; les valeurs et les qualités sont actualisées."); }
    }
    /// <summary>
    /// Callers hold _sync, since this reads _cache, _online and _collectedAt.
    /// </summary>
    private HandleSnapshot Snapshot(string path, SensorPath address, HandleSnapshot? previous, string? offlineMessage = null)
    {
        var found = _cache.TryGetValue(address, out var sourceValue);
        // A path missing from the cache keeps its previous value and change date instead of
        // becoming null.
        var value = found ? sourceValue!.Value : previous?.Value;
        DateTime? changeDate = found ? sourceValue!.TimestampUtc : previous?.ChangeDate;
        var message = _online
            ? !found ? "Équipement ou variable absent du dernier relevé."
            : value is null || changeDate is null ? "Valeur ou date source absente."
            : Clock.GetUtcNow().UtcDateTime - changeDate.Value > TimeSpan.FromSeconds(_settings!.StaleSeconds) ? "Mesure trop ancienne."
            : null : offlineMessage ?? "Source injoignable ; dernière valeur conservée.";
        // A null message yields Good; the collection date stays null until the first successful
        // collection.
        return new(path, value, message is null ? HandleStatus.Good : HandleStatus.Unreachable, changeDate, _collectedAt == default ? null : _collectedAt, message, null);
    }
    private void PublishRegistered(string? offlineMessage = null)
    {
        var changes = new List<HandleSnapshot>();
        lock (_sync)
            foreach (var path in _registered.Keys.ToArray())
            {
                var registration = _registered[path];
                var snapshot = Snapshot(path, registration.Address, registration.Snapshot, offlineMessage);
                _registered[path] = registration with { Snapshot = snapshot };
                // Only snapshots that differ in value, status, change date or message are
                // notified, so steady readings cause no events.
                if (snapshot.Value != registration.Snapshot.Value || snapshot.Status != registration.Snapshot.Status || snapshot.ChangeDate != registration.Snapshot.ChangeDate || snapshot.StatusMessage != registration.Snapshot.StatusMessage)
                    changes.Add(snapshot);
            }
        foreach (var change in changes) Context?.NotifyHandleChanged(change);
    }
    private void ReportUnavailable(Exception exception)
    {
        // Setting _online to false before republishing turns every registered handle Unreachable
        // while keeping its last value.
        lock (_sync) _online = false;
        PublishRegistered();
        // A TaskCanceledException reaching this method is reported as an HTTP timeout.
        var message = exception is TaskCanceledException ? "Délai HTTP dépassé." : exception.Message;
        // The same error text is logged only once until a collection succeeds.
        if (_lastError != message) { _lastError = message; AddErrorStateMessage($"Collecte indisponible : {message}"); }
    }
    public override async Task<WriteValueResult> WriteValue(string path, string value)
    {
        if (!_ready || _stop is null) return Fail("Le connecteur est déconnecté.");
        var entered = false;
        try
        {
            var cancellation = _stop.Token;
            var address = SensorPath.Parse(path, _settings!.Prefix);
            // For example, " ON " normalizes to "on", which is accepted and means enabled; null
            // becomes an empty string and is rejected.
            var normalized = value?.Trim().ToLowerInvariant() ?? "";
            if (normalized is not ("on" or "off" or "true" or "false" or "1" or "0")) return Fail("Valeurs acceptées : on/off, true/false ou 1/0.");
            var enabled = normalized is "on" or "true" or "1";
            // The entered flag ensures finally releases the semaphore only if this call acquired
            // it, even when cancellation hits during the wait.
            await _requests.WaitAsync(cancellation).ConfigureAwait(false); entered = true;
            string? scene;
            lock (_sync)
            {
                // The check is by parsed address, so any registered path that resolves to the same
                // device and property permits the write.
                if (!_registered.Values.Any(r => r.Address == address)) return Fail("Enregistrer le handle avant d’écrire.");
                if (!_online || !_cache.TryGetValue(address, out var sourceValue)) return Fail("La donnée source est indisponible.");
                // Only the "value" property of light and smoke devices maps to a scene; every
                // other path has no scene and is read-only.
                scene = address.Property == "value" ? sourceValue.DeviceType.ToLowerInvariant() switch { "light" => "Corridor Light", "smoke" => "Fire Alarm", _ => null } : null;
            }
            if (scene is null) return Fail("Ce handle est en lecture seule. Seules les données value des équipements light et smoke peuvent être modifiées.");
            using var response = await _http!.PostAsJsonAsync("api/Scene", new { address.DeviceId, SceneName = scene, Action = enabled ? "on" : "off" }, cancellation).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var applied = await response.Content.ReadFromJsonAsync<SceneResult>(JsonOptions, cancellation).ConfigureAwait(false);
            // The reply must confirm that the command was applied and name the same device.
            if (applied?.Success != true || applied.DeviceId != address.DeviceId) return Fail("L’API n’a pas confirmé l’application de la commande sur cet équipement.");
            // Calls CollectAsync directly because this method already holds _requests;
            // RefreshNowAsync would wait on it again and block forever.
            await CollectAsync(cancellation).ConfigureAwait(false);
            lock (_sync)
            {
                // A light switched on is expected to read "500", a smoke device switched on "1",
                // and either switched off "0".
                var expected = enabled ? scene == "Corridor Light" ? "500" : "1" : "0";
                if (!_cache.TryGetValue(address, out var current) || current.Value != expected) return Fail("Commande acceptée, mais valeur relue différente de la valeur attendue.");
            }
            AddStateMessage($"Écriture confirmée pour {path} : {normalized}.");
            return new() { IsSuccessFull = true, Status = WriteValueResultStatus.Successfull, ReturnData = [path, normalized] };
        }
        catch (Exception exception) { AddErrorStateMessage($"Écriture non confirmée pour {path} : {exception.Message}"); return Fail(exception is OperationCanceledException ? "Écriture annulée ou délai dépassé ; vérifier la valeur source avant de réessayer." : exception.Message); }
        finally { if (entered) _requests.Release(); }
    }
    internal static WriteValueResult Fail(string text) => new() { IsSuccessFull = false, Status = WriteValueResultStatus.Failed, ExceptionMessage = text };
    /// <summary>
    /// Repeated calls return early; the disconnect blocks the calling thread until shutdown
    /// completes. The flag is set first, so a connect that waits behind the disconnect is refused.
    /// </summary>
    public override void Dispose() { if (_disposed) return; _disposed = true; OnDisconnect().GetAwaiter().GetResult(); base.Dispose(); }
    /// <summary>
    /// Pairs the parsed address with the last published snapshot, which serves as the fallback when
    /// the source drops the path.
    /// </summary>
    private sealed record Registration(SensorPath Address, HandleSnapshot Snapshot);
}
