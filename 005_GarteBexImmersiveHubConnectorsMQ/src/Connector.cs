/*
 * Links the hub to an MQTT broker. OnConnect parses the settings, creates the client and does the
 * first connect-and-subscribe through ConnectTransportAsync. It then starts RunAsync, a background
 * loop that refreshes snapshots every 250 ms while online and retries with a doubling delay while
 * offline. OnMessage decodes each payload into a per-topic cache tagged with the connection
 * generation, then rebuilds the snapshots of registered handles that read that topic. The cache,
 * the registrations, the online flag and the generation are guarded by _sync; _lifecycle
 * serializes connect and disconnect, and _transport serializes handshake, publish and teardown on
 * the client.
 */
using GarteBex.Immersive.Hub.Handles;
using MQTTnet;
using MQTTnet.Protocol;
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace GarteBex.Immersive.Hub.Connectors.MQTT;

// These attributes give the catalogue name, the defaults and the ordered list of properties shown
// to users; Order fixes each property's position in the form.
[ConnectorMetadata(Name = "MQTT", DefaultDescription = "Mesures et commandes MQTT avec reconnexion automatique.", UsedProtocol = "MQTT / TLS")]
[ConnectorDefaults(DefaultName = "MQTT", Pattern = "Mqtt://", ConnectionString = "mqtt://localhost:1883", Description = "Broker MQTT")]
[ConnectorProperty("TopicFilter", DisplayName = "Filtre des topics", DefaultValue = "grs/#", Description = "Filtre MQTT unique ; + pour un niveau, # pour le sous-arbre.", Order = 1)]
[ConnectorProperty("userName", DisplayName = "Utilisateur", DefaultValue = "", Description = "Identifiant du broker, facultatif.", Order = 2)]
[ConnectorProperty("password", DisplayName = "Mot de passe", DefaultValue = "", Description = "Mot de passe du broker ; masqué dans le formulaire.", Order = 3, IsSecret = true)]
[ConnectorProperty("ClientId", DisplayName = "Identifiant du client", DefaultValue = "", Description = "Vide : identifiant généré, conservé pendant les reconnexions.", Order = 4)]
[ConnectorProperty("ProtocolVersion", DisplayName = "Version MQTT", DefaultValue = "5.0", Description = "5.0 ou 3.1.1.", Order = 5)]
[ConnectorProperty("PayloadFormat", DisplayName = "Format des messages reçus", DefaultValue = "JsonEnvelope", Description = "JsonEnvelope : Value, Timestamp et Invaliddata ; Text : texte UTF-8 ; Json : valeur JSON entière.", Order = 6)]
[ConnectorProperty("ReadTopicSuffix", DisplayName = "Suffixe du topic de lecture", DefaultValue = "", Description = "Vide : topic exact du Path. /value permet de reprendre les anciens Paths sans ce suffixe.", Order = 7)]
[ConnectorProperty("QualityOfService", DisplayName = "Qualité de service MQTT", DefaultValue = "1", Description = "0 : au plus une fois ; 1 : au moins une fois ; 2 : exactement une fois au niveau MQTT.", Order = 8)]
[ConnectorProperty("StaleAfterSeconds", DisplayName = "Ancienneté maximale des mesures (s)", DefaultValue = "300", Description = "De 1 à 86400 secondes ; 0 désactive ce contrôle. Une mesure expirée devient Unreachable.", Order = 9)]
[ConnectorProperty("WriteEnabled", DisplayName = "Autoriser les écritures", DefaultValue = "false", Description = "true pour autoriser WriteValue depuis le Hub ; false pour la lecture seule.", Order = 10)]
[ConnectorProperty("WriteTopicSuffix", DisplayName = "Suffixe du topic de commande", DefaultValue = "/set", Description = "Ajouté au topic du Path. Le paramètre de Path ?WriteTopic= permet une autre destination.", Order = 11)]
[ConnectorProperty("WritePayloadFormat", DisplayName = "Format des commandes", DefaultValue = "Text", Description = "Text, Json ou JsonEnvelope. Une publication acceptée ne confirme pas son exécution par un équipement.", Order = 12)]
[ConnectorProperty("RetainWrites", DisplayName = "Conserver les commandes sur le broker", DefaultValue = "false", Description = "true ou false. Une commande conservée peut être reçue ultérieurement par un équipement.", Order = 13)]
[ConnectorProperty("AutoReconnect", DisplayName = "Reconnexion automatique", DefaultValue = "true", Description = "Reprise après perte du réseau ou déconnexion du broker ; arrêt lors de Déconnecter.", Order = 14)]
[ConnectorProperty("ReconnectDelaySeconds", DisplayName = "Premier délai de reconnexion (s)", DefaultValue = "5", Description = "De 1 à 3600 secondes. Le délai double après chaque échec.", Order = 15)]
[ConnectorProperty("ReconnectMaxDelaySeconds", DisplayName = "Délai maximal de reconnexion (s)", DefaultValue = "60", Description = "De 1 à 3600 secondes ; au moins le premier délai.", Order = 16)]
[ConnectorProperty("OperationTimeoutSeconds", DisplayName = "Délai maximal des opérations (s)", DefaultValue = "10", Description = "De 1 à 300 secondes : connexion, abonnement et publication.", Order = 17)]
[ConnectorProperty("KeepAliveSeconds", DisplayName = "Intervalle de présence MQTT (s)", DefaultValue = "30", Description = "De 1 à 3600 secondes. Détection des ruptures silencieuses avec le broker.", Order = 18)]
public sealed class Connector : ConnectorBase
{
    // These mirror the ConnectorDefaults values; Pattern also acts as the path prefix in
    // OnCanHandle until settings have been parsed.
    public Connector()
    {
        Name = "MQTT";
        Pattern = "Mqtt://";
        ConnectionString = "mqtt://localhost:1883";
    }

    // Null before OnConnect and after StopCoreAsync; each successful OnConnect creates a new
    // client instance.
    public IMqttClient? MqttClient => _client;
    // Returns a copy taken under _sync, so callers can enumerate it while messages keep arriving;
    // it is bounded by TrimDiscoveryCache and emptied by OnDisconnect.
    public IReadOnlyCollection<string> DiscoveredTopics { get { lock (_sync) return _cache.Keys.ToArray(); } }

    // Matching ignores case; a handle with no Path is never handled.
    public override bool OnCanHandle(IHandle handle) => handle.Path?.StartsWith(_settings?.Prefix ?? MqttAddress.NormalizePrefix(Pattern), StringComparison.OrdinalIgnoreCase) ?? false;

    public override async Task<bool> OnConnect()
    {
        // Holding _lifecycle keeps two connects, or a connect and a disconnect, from building or
        // tearing down the client at the same time.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            // A second call while the worker runs creates nothing new and only reports whether the
            // existing client is connected.
            if (_worker is not null) return _client?.IsConnected ?? false;
            // The per-instance generated id is passed in, so any reconnect of this instance can
            // reuse the same identifier.
            _settings = MqttSettings.Parse(ConnectionString, Pattern, Definition, _generatedId);
            _stop = new CancellationTokenSource();
            _client = new MqttClientFactory().CreateMqttClient();
            // Handlers are attached before the first connect so that retained messages delivered
            // right after subscribing are not missed.
            _client.ApplicationMessageReceivedAsync += OnMessage;
            _client.DisconnectedAsync += OnDisconnected;
            Status = Status.Connecting;
            // The first attempt runs inline, so its failure reaches the caller as false; RunAsync
            // starts only after a success, so an initial failure is never retried automatically.
            await ConnectTransportAsync(_stop.Token).ConfigureAwait(false);
            // The token is copied into a local because StopCoreAsync later sets _stop to null.
            var lifetime = _stop.Token;
            _worker = Task.Run(() => RunAsync(lifetime));
            return true;
        }
        catch (Exception ex)
        {
            AddErrorStateMessage("Connexion MQTT impossible : " + ex.Message);
            // Disposes the partly built client and token source, so the next OnConnect starts from
            // a clean state.
            await StopCoreAsync().ConfigureAwait(false);
            Status = Status.ConnectError;
            return false;
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private async Task ConnectTransportAsync(CancellationToken token)
    {
        // The same semaphore guards PublishAsync and StopCoreAsync, so a publish never runs during
        // a reconnect or a teardown.
        await _transport.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (_client is null || _settings is null) throw new InvalidOperationException("MQTT non initialisé.");
            // One deadline covers the disconnect, the connect and the subscribe together, not each
            // step separately.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(_settings.TimeoutSeconds));
            if (_client.IsConnected)
                await _client.DisconnectAsync(cancellationToken: deadline.Token).ConfigureAwait(false);
            // Raising the generation marks every cached value as belonging to an earlier session,
            // so Snapshot reports it as awaiting fresh data instead of Good.
            lock (_sync) { _online = false; _generation++; }
            var connect = await _client.ConnectAsync(_settings.BuildOptions(), deadline.Token).ConfigureAwait(false);
            if (connect.ResultCode != MqttClientConnectResultCode.Success) throw new InvalidOperationException($"Connexion refusée : {connect.ResultCode}.");
            var subscribed = await _client.SubscribeAsync(new MqttTopicFilterBuilder().WithTopic(_settings.Filter).WithQualityOfServiceLevel(_settings.QualityOfService).Build(), deadline.Token).ConfigureAwait(false);
            // Codes above the three granted levels are refusals, and an empty result counts as a
            // refusal too.
            if (subscribed.Items.Count == 0 || subscribed.Items.Any(i => i.ResultCode > MqttClientSubscribeResultCode.GrantedQoS2))
                throw new InvalidOperationException("Abonnement refusé : " + string.Join(", ", subscribed.Items.Select(i => i.ResultCode)) + ".");
            // Cancellation of the outer token means a stop was requested, so the connection is not
            // marked online.
            token.ThrowIfCancellationRequested();
            // Disconnect raised while this handshake was still completing must not be lost.
            if (!_client.IsConnected) throw new InvalidOperationException("La connexion a été perdue pendant l’abonnement.");
            List<Registration> changes;
            // Setting _online and refreshing under one lock means every snapshot is computed
            // against the new session state.
            lock (_sync) { _online = true; changes = RefreshRegistered(); }
            Status = Status.Connected;
            // Clearing it lets RunAsync report the next failure even if its text matches an
            // earlier one.
            _lastConnectionError = null;
            // Publish runs outside _sync because it takes _notifications before _sync; calling it
            // inside _sync would invert that lock order.
            Publish(changes);
            AddStateMessage($"MQTT connecté ; abonnement confirmé à '{_settings.Filter}' (QoS {(int)_settings.QualityOfService}).");
        }
        catch (Exception ex)
        {
            // A half-open session is closed within two seconds and its errors are ignored, so the
            // original exception is what gets rethrown.
            lock (_sync) { _online = false; }
            if (_client?.IsConnected == true)
                try { using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)); await _client.DisconnectAsync(cancellationToken: closeTimeout.Token).ConfigureAwait(false); } catch { }
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace and type, so
            // RunAsync can still recognise an OperationCanceledException.
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
        finally { _transport.Release(); }
    }

    private async Task RunAsync(CancellationToken token)
    {
        // The backoff starts at the configured first delay and goes back to it after every
        // success.
        var retry = _settings!.ReconnectSeconds;
        try
        {
            while (!token.IsCancellationRequested)
            {
                bool isOnline;
                // Both the handshake flag and the client's own state must agree; a connection the
                // client lost before OnDisconnected ran counts as offline.
                lock (_sync) isOnline = _online && _client?.IsConnected == true;
                if (isOnline)
                {
                    // The periodic refresh is what moves a value to Unreachable once it ages past
                    // StaleSeconds, even when no new message arrives.
                    await Task.Delay(250, token).ConfigureAwait(false);
                    List<Registration> refreshed;
                    lock (_sync) refreshed = RefreshRegistered();
                    Publish(refreshed);
                    retry = _settings.ReconnectSeconds;
                    continue;
                }
                // Without auto-reconnect the loop only idles and the connector stays offline until
                // it is disconnected.
                if (!_settings.AutoReconnect) { await Task.Delay(250, token).ConfigureAwait(false); continue; }
                AddStateMessage($"MQTT : nouvelle tentative de connexion dans {retry} seconde(s).");
                // The delay comes before the attempt, so with the defaults of 5 and 60 the
                // attempts follow waits of 5, 10, 20, 40, then 60 seconds.
                await Task.Delay(TimeSpan.FromSeconds(retry), token).ConfigureAwait(false);
                Status = Status.Reconnecting;
                try
                {
                    await ConnectTransportAsync(token).ConfigureAwait(false);
                    retry = _settings.ReconnectSeconds;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    MarkUnavailable("Broker MQTT indisponible ; reconnexion en cours.");
                    Status = Status.ReconnectError;
                    var message = ex is OperationCanceledException ? "Délai de connexion ou d’abonnement dépassé." : ex.Message;
                    // The same error on consecutive attempts is logged once, so a long broker
                    // outage does not flood the state messages.
                    if (_lastConnectionError != message)
                    {
                        AddErrorStateMessage("Reconnexion MQTT refusée ou impossible : " + message);
                        _lastConnectionError = message;
                    }
                    // Doubling is capped, for example 40 becomes 60 and not 80 when the maximum is
                    // 60.
                    retry = Math.Min(_settings.ReconnectMaxSeconds, retry * 2);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Any other exception ends monitoring for good: the status becomes Failed and no
            // further reconnect is tried.
            MarkUnavailable("Arrêt inattendu de la surveillance MQTT.");
            Status = Status.Failed;
            AddErrorStateMessage("Surveillance MQTT arrêtée : " + ex.Message);
        }
    }

    private Task OnDisconnected(MqttClientDisconnectedEventArgs args)
    {
        // The guard is true when _stop is null or cancelled, so a disconnect caused by stopping
        // produces no warning or status change.
        if (_stop?.IsCancellationRequested != false) return Task.CompletedTask;
        // Clearing _online through MarkUnavailable is what makes RunAsync start its reconnect
        // cycle.
        MarkUnavailable("Connexion MQTT perdue ; en attente de nouvelles données.");
        Status = _settings?.AutoReconnect == true ? Status.ReconnectingAfterError : Status.Disconnected;
        AddWarningStateMessage($"MQTT déconnecté : {args.Reason}." + (_settings?.AutoReconnect == true ? " La reconnexion est automatique." : " Reconnexion automatique désactivée."));
        return Task.CompletedTask;
    }

    private Task OnMessage(MqttApplicationMessageReceivedEventArgs args)
    {
        // Messages that arrive while stopping, or before settings exist, are dropped.
        if (_stop?.IsCancellationRequested != false || _settings is null) return Task.CompletedTask;
        var topic = args.ApplicationMessage.Topic;
        var received = DateTime.UtcNow;
        MqttValue? value = null;
        string? invalid = null;
        // The payload is copied into an array and decoded with the receive time; only JSON, format
        // and UTF-8 decoding errors count as invalid data, and any other exception propagates.
        try { value = MqttPayload.Decode(args.ApplicationMessage.Payload.ToArray(), _settings.ReadFormat, received); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException or System.Text.DecoderFallbackException) { invalid = ex.Message; }
        var changes = new List<Registration>();
        bool changedInvalid;
        lock (_sync)
        {
            _cache.TryGetValue(topic, out var previous);
            // Drops a valid message that is older than the valid cached one from the same session;
            // for example a cached timestamp of 10:00:05 rejects an incoming 10:00:03. Invalid
            // payloads and the first message after a reconnect are never dropped.
            if (invalid is null && previous?.Error is null && previous?.Generation == _generation && value!.Timestamp < previous!.Timestamp) return Task.CompletedTask;
            // Warns only when the error text changes, so a device repeating the same bad payload
            // is reported once.
            changedInvalid = invalid is not null && invalid != previous?.Error;
            // An invalid payload keeps the previous value and timestamp while recording the error;
            // a valid one replaces both and clears the error.
            _cache[topic] = new SourceState(value?.Value ?? (invalid is null ? null : previous?.Value), value?.Timestamp ?? previous?.Timestamp, received, _generation, invalid);
            TrimDiscoveryCache();
            // Topics match by exact case, and several registered Paths may read the same topic, so
            // each of them is updated.
            foreach (var registered in _registered.Values.Where(r => r.Address.ReadTopic.Equals(topic, StringComparison.Ordinal)).ToArray())
            {
                // The snapshot is rebuilt for every registration on the topic even if unchanged,
                // so each received message produces a notification.
                var updated = registered with { Snapshot = Snapshot(registered.Path, registered.Address) };
                _registered[registered.Path] = updated;
                changes.Add(updated);
            }
        }
        Publish(changes);
        if (changedInvalid) AddWarningStateMessage($"MQTT : donnée invalide sur '{topic}' : {invalid}");
        return Task.CompletedTask;
    }

    private void TrimDiscoveryCache()
    {
        // The budget is 1000 plus one per registration; with 3 registrations and 1004 entries, one
        // entry is removed.
        if (_cache.Count <= DiscoveryCacheCapacity + _registered.Count) return;
        var registeredTopics = _registered.Values.Select(r => r.Address.ReadTopic).ToHashSet(StringComparer.Ordinal);
        // Registered topics are never evicted; the least recently received unregistered topics go
        // first.
        foreach (var topic in _cache.Where(kv => !registeredTopics.Contains(kv.Key)).OrderBy(kv => kv.Value.Received).Take(_cache.Count - DiscoveryCacheCapacity - _registered.Count).Select(kv => kv.Key).ToArray())
            _cache.Remove(topic);
    }

    // Callers must hold _sync, because this reads _cache, _online and _generation without locking.
    private HandleSnapshot Snapshot(string path, MqttAddress address)
    {
        _cache.TryGetValue(address.ReadTopic, out var state);
        var status = HandleStatus.Unreachable; var message = "En attente de la première donnée MQTT.";
        // While offline the status is Unreachable whatever the cache holds, but the last value is
        // still returned.
        if (!_online) message = "Connexion MQTT indisponible.";
        else if (state?.Generation == _generation)
        {
            // Staleness uses the source timestamp, or the receive time when there is none; with
            // 300 seconds, a value stamped 10:00:00 becomes Unreachable after 10:05:00.
            if (state.Error is not null) { status = HandleStatus.SpecificError; message = state.Error; }
            else if (_settings!.StaleSeconds > 0 && DateTime.UtcNow - (state.Timestamp ?? state.Received) > TimeSpan.FromSeconds(_settings.StaleSeconds))
                message = "La dernière donnée MQTT a dépassé son ancienneté maximale.";
            else { status = HandleStatus.Good; message = "Valeur MQTT reçue."; }
        }
        else if (state is not null) message = "Reconnecté ; en attente d’une nouvelle donnée MQTT.";
        // The current time in the fifth argument changes on every call, which is why
        // RefreshRegistered leaves it out of its comparison.
        return new(path, state?.Value, status, state?.Timestamp, DateTime.UtcNow, message);
    }

    // Callers must hold _sync; only registrations whose status, value, change date or message
    // actually differ are replaced and returned.
    private List<Registration> RefreshRegistered()
    {
        var changes = new List<Registration>();
        foreach (var registered in _registered.Values.ToArray())
        {
            var next = Snapshot(registered.Path, registered.Address);
            if (next.Status == registered.Snapshot.Status && next.Value == registered.Snapshot.Value && next.ChangeDate == registered.Snapshot.ChangeDate && next.StatusMessage == registered.Snapshot.StatusMessage) continue;
            var updated = registered with { Snapshot = next };
            _registered[registered.Path] = updated;
            changes.Add(updated);
        }
        return changes;
    }

    // Keeps each handle's last value and change date, and skips handles already Unreachable with
    // the same message, so repeated outages send no duplicate notifications.
    private void MarkUnavailable(string message)
    {
        var changes = new List<Registration>();
        lock (_sync)
        {
            _online = false;
            foreach (var registered in _registered.Values.ToArray())
            {
                if (registered.Snapshot.Status == HandleStatus.Unreachable && registered.Snapshot.StatusMessage == message) continue;
                var updated = registered with { Snapshot = new(registered.Path, registered.Snapshot.Value, HandleStatus.Unreachable, registered.Snapshot.ChangeDate, DateTime.UtcNow, message) };
                _registered[registered.Path] = updated;
                changes.Add(updated);
            }
        }
        Publish(changes);
    }

    // _notifications keeps notifications in order across threads; an item already replaced or
    // removed is skipped because the newer registration is published by its own call.
    private void Publish(IEnumerable<Registration> changes)
    {
        foreach (var item in changes)
        {
            lock (_notifications)
            {
                lock (_sync) { if (!_registered.TryGetValue(item.Path, out var latest) || !ReferenceEquals(latest, item)) continue; }
                // A failing notification is logged and the remaining items are still delivered.
                try { Context?.NotifyHandleChanged(item.Snapshot); }
                catch (Exception ex) { AddErrorStateMessage("Notification MQTT impossible pour '" + item.Path + "' : " + ex.Message); }
            }
        }
    }

    // The whole batch is processed under _sync, so no message can update a registration midway
    // through.
    public override IEnumerable<HandleRegistrationResponse> HandleHandles(IEnumerable<IHandle> handles)
    {
        var responses = new List<HandleRegistrationResponse>();
        lock (_sync)
        {
            foreach (var handle in handles)
            {
                var response = HandleRegistrationResponse.FromHandle(handle, false);
                try
                {
                    // Registration is refused until the connector has started and while it is
                    // stopping.
                    if (_settings is null || _stop?.IsCancellationRequested != false) throw new InvalidOperationException("Le connecteur MQTT doit être démarré.");
                    var address = MqttAddress.Parse(handle.Path, _settings);
                    var already = _registered.TryGetValue(handle.Path, out var existing);
                    // Path keys ignore case while topics do not, so two Paths differing only in
                    // case but naming distinct topics are refused, and the message suggests an
                    // encoded topic.
                    if (existing is not null && existing.Address != address) throw new FormatException("Deux topics distincts correspondent à des Paths que le Hub considère identiques. Encodez le topic, par exemple " + _settings.Prefix + MqttAddress.EncodeTopic(address.Topic) + ".");
                    // Re-registering keeps the spelling of the first Path as the dictionary key.
                    var key = existing?.Path ?? handle.Path;
                    var snapshot = Snapshot(key, address);
                    _registered[key] = new Registration(key, address, snapshot);
                    AddHandlePathIfNeeded(key);
                    response.IsRegistrationSucceeded = true; response.HaveBeenAlreadyRegistredBefore = already;
                    response.SupportStatus = SupportStatus.Known; response.HandleStatus = snapshot.Status;
                    response.InitialSnapshot = snapshot; response.InitialValue = snapshot.Value;
                    response.StatusMessage = snapshot.StatusMessage; response.Message = snapshot.StatusMessage;
                    response.TryApplyInitialSnapshot(handle);
                }
                catch (Exception ex) when (ex is FormatException or InvalidOperationException or ArgumentException)
                {
                    // Only these three exception types lead to a refusal; any other exception
                    // leaves the loop and the method.
                    response.SupportStatus = SupportStatus.Failed; response.Message = ex.Message;
                    AddWarningStateMessage("Handle MQTT refusé : " + ex.Message);
                }
                responses.Add(response);
            }
        }
        return responses;
    }

    public override HandleSnapshot? GetHandle(string path, DateTime? date = null)
    {
        // Returns the snapshot last stored for the Path, or null when the Path is not registered.
        lock (_sync) return _registered.TryGetValue(path, out var r) ? r.Snapshot : null;
    }

    public override async Task<WriteValueResult> WriteValue(string path, string value)
    {
        try
        {
            MqttAddress address;
            if (_settings is null) return Failure("Le connecteur MQTT doit être démarré.");
            // A registered address is reused; otherwise the Path is parsed on the spot, and any
            // parse error becomes a Failure result.
            lock (_sync) address = _registered.TryGetValue(path, out var r) ? r.Address : MqttAddress.Parse(path, _settings);
            // An explicit write topic wins; otherwise the suffix is appended after trailing
            // slashes are trimmed, so the topic a/b/ with suffix /set gives a/b/set, and a bare /
            // suffix also gives /set.
            var topic = address.ExplicitWriteTopic ?? (address.Topic == null ? null : address.Topic.TrimEnd('/') + (_settings.WriteSuffix == "/" ? "/set" : _settings.WriteSuffix));
            // Checked only after the topic is computed, so both a disabled setting and a Path
            // without a concrete topic give the same failure.
            if (!_settings.WriteEnabled || topic == null) return Failure("L’écriture doit être explicitement autorisée et le Path doit désigner un topic concret.");
            var payload = MqttPayload.Encode(value, _settings.WriteFormat);
            // Success means only that the broker accepted the publication, not that a device
            // carried out the command.
            return await PublishAsync(topic, payload, _settings.QualityOfService, _settings.RetainWrites).ConfigureAwait(false)
                ? WriteValueResult.Success(WriteValueResultStatus.Successfull, value)
                : Failure("Le broker MQTT n’a pas confirmé la publication.");
        }
        catch (Exception ex) { return Failure(ex.Message); }
    }

    // Every failure, including a connector that is not started, is reported with the
    // Failed status.
    private static WriteValueResult Failure(string message) => new() { IsSuccessFull = false, Status = WriteValueResultStatus.Failed, ExceptionMessage = message };

    public async Task<bool> PublishAsync(string topic, string payload, MqttQualityOfServiceLevel qos = MqttQualityOfServiceLevel.AtMostOnce, bool retain = false, CancellationToken cancellationToken = default)
    {
        bool entered = false;
        try
        {
            // An invalid topic throws here and is turned into false by the catch below, with an
            // error message.
            MqttAddress.ValidateTopic(topic);
            if (_stop is null || _settings is null) return false;
            // One deadline combines the caller's token, the stop token and the operation timeout,
            // and it also bounds the wait for _transport.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(_settings.TimeoutSeconds));
            await _transport.WaitAsync(deadline.Token).ConfigureAwait(false);
            // The flag ensures the finally block releases _transport only when this call actually
            // acquired it.
            entered = true;
            // Nothing is queued while disconnected; the call simply returns false.
            if (_client?.IsConnected != true) return false;
            var result = await _client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).WithQualityOfServiceLevel(qos).WithRetainFlag(retain).Build(), deadline.Token).ConfigureAwait(false);
            if (!result.IsSuccess) { AddErrorStateMessage($"Publication MQTT refusée sur '{topic}' : {result.ReasonCode}."); return false; }
            AddStateMessage($"Publication MQTT acceptée sur '{topic}' (QoS {(int)qos}).");
            return true;
        }
        catch (Exception ex)
        {
            AddErrorStateMessage($"Publication MQTT non confirmée sur '{topic}' : {(ex is OperationCanceledException ? "opération annulée ou délai dépassé" : ex.Message)}.");
            return false;
        }
        finally { if (entered) _transport.Release(); }
    }

    public override async Task<bool> OnDisconnect()
    {
        // Cancelling before waiting on _lifecycle lets an OnConnect handshake in progress give up
        // and release the semaphore; the disposal race with StopCoreAsync is tolerated.
        try { _stop?.Cancel(); } catch (ObjectDisposedException) { }
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // Teardown comes first, so MarkUnavailable sends each handle a final Unreachable
            // snapshot before the registrations are cleared.
            await StopCoreAsync().ConfigureAwait(false);
            MarkUnavailable("Connecteur MQTT arrêté volontairement.");
            // Clearing both maps means a later OnConnect starts with no handles and no cached
            // topics.
            lock (_sync) { _registered.Clear(); _cache.Clear(); }
            await base.OnDisconnect().ConfigureAwait(false);
            Status = Status.Disconnected;
            AddStateMessage("MQTT arrêté ; aucune reconnexion ni commande en attente.");
            return true;
        }
        finally { _lifecycle.Release(); }
    }

    // Callers hold _lifecycle. The worker is awaited before _transport is taken, so any reconnect
    // it is running finishes before the client is disposed.
    private async Task StopCoreAsync()
    {
        _stop?.Cancel();
        if (_worker is not null) await _worker.ConfigureAwait(false);
        _worker = null;
        await _transport.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_client is not null)
            {
                // Handlers are detached before the deliberate disconnect, so it raises no warning
                // and delivers no late messages.
                _client.ApplicationMessageReceivedAsync -= OnMessage;
                _client.DisconnectedAsync -= OnDisconnected;
                if (_client.IsConnected)
                    try
                    {
                        using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                        await _client.DisconnectAsync(cancellationToken: closeTimeout.Token).ConfigureAwait(false);
                    }
                    catch { }
                _client.Dispose(); _client = null;
            }
            _stop?.Dispose(); _stop = null;
            // Reset under _sync so concurrent snapshots see the connector as offline.
            lock (_sync) _online = false;
        }
        finally { _transport.Release(); }
    }

    public override void Dispose()
    {
        // The exchange makes Dispose run only once; later calls return at once, and OnConnect
        // afterwards throws.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Blocks until the async shutdown completes.
        OnDisconnect().ConfigureAwait(false).GetAwaiter().GetResult();
        base.Dispose();
    }

    // Value and Timestamp come from the last valid payload; Received is the last arrival of any
    // payload, Generation is the session it came from, and Error is set when that last payload was
    // invalid.
    private sealed record SourceState(string? Value, DateTime? Timestamp, DateTime Received, long Generation, string? Error);
    // Immutable and replaced through with-expressions, so Publish can detect a superseded
    // notification by reference identity.
    private sealed record Registration(string Path, MqttAddress Address, HandleSnapshot Snapshot);
    // The number of unregistered topics kept for discovery on top of the registered ones.
    private const int DiscoveryCacheCapacity = 1_000;
    // When both are needed, _notifications is always taken before _sync.
    private readonly object _sync = new(), _notifications = new();
    private readonly SemaphoreSlim _lifecycle = new(1);
    private readonly SemaphoreSlim _transport = new(1);
    // Topics are case-sensitive, while the registrations below use Path keys that ignore case.
    private readonly Dictionary<string, SourceState> _cache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Registration> _registered = new(StringComparer.OrdinalIgnoreCase);
    // Created once per instance and reused on every connect.
    private readonly string _generatedId = "immersive-" + Guid.NewGuid().ToString("N");
    private IMqttClient? _client; private MqttSettings? _settings; private CancellationTokenSource? _stop; private Task? _worker;
    // _generation only ever increases; _disposed is an int so Interlocked can update it.
    private bool _online; private long _generation; private int _disposed; private string? _lastConnectionError;
}
