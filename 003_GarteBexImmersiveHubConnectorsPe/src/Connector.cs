/*
 * Keeps hub settings in exclusively held hub storage and exposes them as handles whose paths start
 * with a configured URL-like prefix. OnConnect parses options, opens the store and subscribes to
 * its loss token. Registration, reads and writes all validate paths through the options, then read
 * or upsert the store and keep a per-path snapshot cache. Changed snapshots are pushed to
 * listeners. Connect, write and disconnect are serialized by one semaphore, while every access to
 * the cached state is guarded by a lock. A storage loss or a disconnect marks the cached handles
 * UnpluggedConnector.
 */
using System.Text.RegularExpressions;
using GarteBex.Immersive.Hub.Handles;

namespace GarteBex.Immersive.Hub.Connectors.PersistentSettings;

[ConnectorMetadata(
    Name = "PersistentSettings",
    DefaultDescription = "Réglages modifiables depuis le Beholder et conservés dans le stockage du Hub.",
    UsedProtocol = "Hub Storage",
    IconFileName = "icon.png")]
[ConnectorDefaults(
    DefaultName = "PersistentSettings",
    Pattern = "PersistentSettings://",
    ConnectionString = "",
    Description = "Consignes et réglages conservés après redémarrage")]
[ConnectorProperty(
    "StorageKey",
    DisplayName = "Identifiant du stockage",
    Description = "Facultatif : nom du connecteur par défaut. Conserver cet identifiant pour retrouver les valeurs. Deux connecteurs ne peuvent pas l'utiliser simultanément.",
    Example = "ReglagesBatiment",
    Order = 1)]
[ConnectorProperty(
    "IsFullLogActivated",
    DisplayName = "Journaliser toutes les écritures",
    DefaultValue = "false",
    ValidationPattern = "^(?i:true|false)$",
    ValidationMessage = "Saisir true ou false.",
    Description = "Les erreurs sont toujours journalisées. Activer cette option ajoute les valeurs écrites aux logs.",
    Order = 2)]
[ConnectorProperty(
    "LogExceptionsRegExp",
    DisplayName = "Paths à journaliser",
    Description = "Expression régulière facultative sélectionnant les Paths dont les écritures sont journalisées.",
    Example = "TemperatureConfort$",
    Order = 3)]
public sealed class Connector : ConnectorBase
{
    /// <summary>
    /// Serializes the async operations (connect, write, disconnect) so a store cannot be closed or
    /// replaced in the middle of an upsert; the synchronous members rely only on _sync.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(initialCount: 1, maxCount: 1);
    private readonly object _sync = new();
    /// <summary>
    /// Snapshot cache keyed by the exact path the caller registered. Lookups are ordinal, so paths
    /// differing only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, HandleSnapshot> _registered = new(StringComparer.Ordinal);

    private PersistentSettingsStore? _store;
    private PersistentSettingsOptions? _options;
    private CancellationTokenRegistration _lostRegistration;
    private bool _ready;
    private bool _disposed;
    private bool _regexTimeoutLogged;

    public IReadOnlyDictionary<string, HandleSnapshot> PathToNotifications
    {
        get
        {
            // Returns a copy so callers can enumerate it without holding the lock while writes
            // update the cache.
            lock (_sync) return new Dictionary<string, HandleSnapshot>(_registered);
        }
    }

    public bool Disconnected
    {
        get
        {
            lock (_sync) return !_ready;
        }
    }

    public string? StoragePath
    {
        get
        {
            lock (_sync) return _options?.StoragePath;
        }
    }

    public bool IsFullLogActivated { get; set; }

    public string? LogExceptionsRegExp { get; set; }

    public override bool OnCanHandle(IHandle handle)
    {
        lock (_sync)
        {
            // A handle is accepted only while a live store exists; a null handle reaches
            // ValidatePath with a null path and is rejected through its FormatException.
            if (!_ready || _store is null || _store.Lost.IsCancellationRequested) return false;

            try
            {
                _options!.ValidatePath(handle?.Path);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    public override async Task<bool> OnConnect()
    {
        await _operations.WaitAsync().ConfigureAwait(false);

        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            lock (_sync)
            {
                // Reconnecting while the store is healthy is a no-op, so options are not re-parsed
                // and registrations are kept.
                if (_ready && _store is { Lost.IsCancellationRequested: false })
                    return true;
            }

            // Closing first drops any stale or lost store and clears the registrations, so handles
            // must be registered again after a real reconnection.
            await CloseStoreAsync().ConfigureAwait(false);

            var options = PersistentSettingsOptions.Parse(
                Name,
                Pattern,
                Definition?.Properties,
                IsFullLogActivated,
                LogExceptionsRegExp ?? LogDefaultRexExp);

            var storageService = Context?.StorageService
                ?? throw new InvalidOperationException("Le Hub doit fournir son service de stockage.");
            var store = await PersistentSettingsStore.OpenAsync(storageService, options).ConfigureAwait(false);

            lock (_sync)
            {
                _options = options;
                _store = store;
                _ready = true;
                _regexTimeoutLogged = false;
            }

            // If the storage were bound only when opening, a loss after opening would stay invisible until a write attempt.
            _lostRegistration = store.Lost.Register(OnStorageLost);
            if (store.Lost.IsCancellationRequested)
                throw new IOException("L'accès exclusif au stockage a été perdu pendant la connexion.");

            AddStateMessage($"PersistentSettings connecté : {store.Count} valeur(s), stockage Hub {options.StoragePath}.");
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including ObjectDisposedException after Dispose, leaves the connector
            // closed and reports false instead of throwing.
            await CloseStoreAsync().ConfigureAwait(false);
            AddErrorStateMessage("Connexion PersistentSettings impossible : " + ex.Message, ex);
            return false;
        }
        finally
        {
            _operations.Release();
        }
    }

    public override IEnumerable<HandleRegistrationResponse> HandleHandles(IEnumerable<IHandle>? handles)
    {
        var responses = new List<HandleRegistrationResponse>();

        // The whole batch is processed under one lock, and one handle's failure only marks that
        // handle SpecificError without stopping the others.
        lock (_sync)
        {
            foreach (var handle in handles ?? [])
            {
                if (handle is null) continue;

                var response = HandleRegistrationResponse.FromHandle(handle, false);

                try
                {
                    EnsureReady();
                    var normalized = _options!.ValidatePath(handle.Path);
                    var snapshot = ReadSnapshot(handle.Path, normalized);
                    // Uses the exact requested path, matching the ordinal cache key, so a
                    // differently cased path counts as a new registration.
                    response.HaveBeenAlreadyRegistredBefore = _registered.ContainsKey(handle.Path);
                    _registered[handle.Path] = snapshot;
                    AddHandlePathIfNeeded(handle.Path);

                    response.IsRegistrationSucceeded = true;
                    response.SupportStatus = SupportStatus.Known;
                    response.HandleStatus = snapshot.Status;
                    response.InitialValue = snapshot.Value;
                    response.InitialSnapshot = snapshot;
                    response.Message = response.StatusMessage = snapshot.StatusMessage;
                }
                catch (Exception ex)
                {
                    response.SupportStatus = SupportStatus.Failed;
                    response.HandleStatus = HandleStatus.SpecificError;
                    response.Message = response.StatusMessage = ex.Message;
                    AddErrorStateMessage("Enregistrement PersistentSettings refusé : " + ex.Message, ex);
                }

                responses.Add(response);
            }
        }

        return responses;
    }

    public override HandleSnapshot? GetHandle(string path, DateTime? date = null)
    {
        lock (_sync)
        {
            // Historical reads (a date given) are not supported and yield null.
            if (!_ready || _store is null || _store.Lost.IsCancellationRequested || date.HasValue) return null;

            try
            {
                var normalized = _options!.ValidatePath(path);
                // The cached snapshot wins over the store, and the store is read only for paths
                // never registered.
                if (_registered.TryGetValue(path, out var previous)) return previous;
                return _store.TryGet(normalized, out var record) ? Snapshot(path, record) : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    public override async Task<WriteValueResult> WriteValue(string? path, string? value)
    {
        await _operations.WaitAsync().ConfigureAwait(false);

        try
        {
            PersistentSettingsStore store;
            string normalized;

            lock (_sync)
            {
                EnsureReady();
                store = _store!;
                // The store and normalized path are captured under the lock, and the slow upsert
                // then runs outside it so reads and registrations are not blocked.
                normalized = _options!.ValidatePath(path);
            }

            var record = await store.UpsertAsync(normalized, value).ConfigureAwait(false);

            lock (_sync)
            {
                // Readiness is checked again because the storage may have been lost during the
                // upsert, and the cache must not be refreshed after that.
                EnsureReady();
                foreach (var monitored in _registered.Keys
                    .Where(key => string.Equals(key, normalized, StringComparison.OrdinalIgnoreCase))
                    .Append(path!)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray())
                {
                    var snapshot = Snapshot(monitored, record);
                    // Only paths already registered are cached, so the appended caller path is
                    // notified without being added to the registry.
                    if (_registered.ContainsKey(monitored)) _registered[monitored] = snapshot;
                    NotifySafely(snapshot);
                }
            }

            // Logging runs after the save, so a logging failure cannot undo a successful write.
            LogWrite(record);
            return new WriteValueResult { IsSuccessFull = true, Status = WriteValueResultStatus.Successfull };
        }
        catch (Exception ex)
        {
            AddErrorStateMessage("Écriture PersistentSettings refusée pour " + path + " : " + ex.Message, ex);
            return new WriteValueResult
            {
                IsSuccessFull = false,
                Status = WriteValueResultStatus.Failed,
                ExceptionMessage = ex.Message
            };
        }
        finally
        {
            _operations.Release();
        }
    }

    public override async Task<bool> OnDisconnect()
    {
        await _operations.WaitAsync().ConfigureAwait(false);

        try
        {
            await CloseStoreAsync().ConfigureAwait(false);
            return true;
        }
        finally
        {
            _operations.Release();
        }
    }

    public override void Dispose()
    {
        // Set before disconnecting, so a later OnConnect throws ObjectDisposedException and
        // EnsureReady rejects further use.
        _disposed = true;
        OnDisconnect().GetAwaiter().GetResult();
        base.Dispose();
    }

    public Task<WriteValueResult> ApplyHandleNotification(string path, string value) => WriteValue(path, value);

    public async Task<IReadOnlyList<WriteValueResult>> ApplyHandleNotifications(IEnumerable<HandleSnapshot> notifications)
    {
        List<WriteValueResult> results = [];

        // Writes run one after another; WriteValue turns exceptions into failed results, so one
        // bad notification does not stop the rest.
        foreach (var notification in notifications)
            results.Add(await WriteValue(notification.Path, notification.Value).ConfigureAwait(false));

        return results;
    }

    public string GetPartialEndPointPath() => "PersistentSettings";

    public bool HaveUserInterface() => false;

    private void EnsureReady()
    {
        if (_disposed || !_ready || _store is null || _store.Lost.IsCancellationRequested)
            throw new InvalidOperationException("Connecter PersistentSettings à un stockage disponible avant d'utiliser ses handles.");
    }

    private HandleSnapshot ReadSnapshot(string requestedPath, string normalized)
    {
        // Store value first, then the previously cached snapshot, otherwise an UnpluggedConnector
        // placeholder telling the user to write a first value.
        if (_store!.TryGet(normalized, out var record)) return Snapshot(requestedPath, record);

        if (_registered.TryGetValue(requestedPath, out var registered)) return registered;

        return new HandleSnapshot(
            requestedPath,
            null,
            HandleStatus.UnpluggedConnector,
            null,
            DateTime.UtcNow,
            "Aucune valeur enregistrée. Écrire une première valeur pour initialiser ce réglage.",
            null);
    }

    private static HandleSnapshot Snapshot(string path, PersistentSettingRecord record) =>
        new(path, record.Value, HandleStatus.Good, record.UpdatedUtc, DateTime.UtcNow, null, null);

    private void NotifySafely(HandleSnapshot snapshot)
    {
        try
        {
            Context?.NotifyHandleChanged(snapshot);
        }
        catch (Exception ex)
        {
            AddErrorStateMessage("La valeur " + snapshot.Path + " est sauvegardée, mais sa notification a échoué : " + ex.Message, ex);
        }
    }

    private void OnStorageLost()
    {
        lock (_sync)
        {
            // Runs at most once per connection. CloseStoreAsync also clears _ready, so a loss
            // during an orderly close does nothing.
            if (!_ready) return;
            _ready = false;
            SetStatus(Status.Failed, "Accès exclusif au stockage perdu.", null);

            // Unlike a disconnect, the registrations and their last values are kept and only
            // marked UnpluggedConnector, so readers still see the last known value.
            foreach (var snapshot in _registered.Values.ToArray())
            {
                var lost = new HandleSnapshot(
                    snapshot.Path,
                    snapshot.Value,
                    HandleStatus.UnpluggedConnector,
                    snapshot.ChangeDate,
                    DateTime.UtcNow,
                    "Accès exclusif au stockage perdu. Reconnecter le connecteur.",
                    snapshot.Failures);
                _registered[snapshot.Path] = lost;
                NotifySafely(lost);
            }
        }

        // Logged outside the lock to keep the locked section short.
        AddErrorStateMessage("PersistentSettings a perdu l'accès exclusif au stockage. Les écritures sont arrêtées ; reconnecter le connecteur.", null);
    }

    private async Task CloseStoreAsync()
    {
        // Unregisters first so that OnStorageLost no longer fires for a store that is being
        // closed; disposing a default registration on the first connect does nothing.
        _lostRegistration.Dispose();
        PersistentSettingsStore? store;

        lock (_sync)
        {
            _ready = false;
            store = _store;
            _store = null;
            _options = null;

            foreach (var previous in _registered.Values)
                NotifySafely(new HandleSnapshot(previous.Path, previous.Value, HandleStatus.UnpluggedConnector, previous.ChangeDate, DateTime.UtcNow, "Connecteur déconnecté.", previous.Failures));
            // Listeners have received an UnpluggedConnector snapshot for every handle before the registry
            // is emptied.
            _registered.Clear();
        }

        try
        {
            if (store is not null) await store.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // The base disconnect runs even if disposing the store throws.
            await base.OnDisconnect().ConfigureAwait(false);
        }
    }

    private void LogWrite(PersistentSettingRecord record)
    {
        try
        {
            if (_options!.LogWrites || (_options.LogPaths?.IsMatch(record.Path) ?? false))
                AddStateMessage("Valeur persistante écrite : " + record.Path + " = " + record.Value, null);
        }
        catch (RegexMatchTimeoutException ex)
        {
            // The timeout warning is reported once per connection; OnConnect resets the flag.
            if (_regexTimeoutLogged) return;
            _regexTimeoutLogged = true;
            AddWarningStateMessage("Le filtre de journalisation a dépassé son délai. La valeur a bien été sauvegardée.", ex);
        }
    }
}
