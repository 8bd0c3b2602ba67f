/*
 * Serves test handles whose values are fixed, evolve on a timer, or beat with a shared metronome.
 * Registered handles and metronome clocks live in case-insensitive maps guarded by one lock. A
 * periodic timer advances automatically managed behaviors and pushes each new snapshot to every
 * subscriber path. OnConnect loads the saved database from hub storage and rebuilds the clocks,
 * while OnDisconnect and Dispose stop the timer and clear both maps. Changes to metronomes or
 * saved paths go through MutateDefinitions, which applies and serializes them under the lock, then
 * stores the file while a semaphore keeps storage writes one at a time.
 */
using GarteBex.Immersive.Hub.Connectors;
using GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;
using GarteBex.Immersive.Hub.Handles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GarteBex.Immersive.Hub.Connectors.Overmind
{
	[ConnectorMetadata(Name = "Overmind", DefaultDescription = "Récupération de données de test définies ou évolutives", UsedProtocol = "Custom", IconFileName = "Icon.png")]
	[ConnectorDefaults(ConnectionString = "", DefaultName = "Overmind", Description = "Gestion de paths définis ou évolutifs Overmind", Pattern = "Overmind://")]
	public class ConnectorSession : ConnectorBase
	{
		/// <summary>
		/// Guards both maps, Database, Disconnected and the timer period; every public entry point
		/// and each timer tick takes it.
		/// </summary>
		private readonly object _sync = new();
		/// <summary>
		/// Serializes storage writes across awaits, which a lock statement cannot span.
		/// </summary>
		private readonly SemaphoreSlim _storageGate = new(1, 1);
		private readonly Dictionary<string, BehavioredHandle> _handlesByName = new(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Returns a copy made under the lock, so callers can enumerate it without holding _sync;
		/// the BehavioredHandle objects inside are still shared.
		/// </summary>
		public Dictionary<string, BehavioredHandle> PathToHandle { get { lock (_sync) return new(_handlesByName, StringComparer.OrdinalIgnoreCase); } }

		private readonly TimeProvider _time;
		private readonly ITimer _timer;
		/// <summary>
		/// Infinite means the timer is stopped; ScheduleTimer compares against it to skip redundant
		/// Change calls.
		/// </summary>
		private TimeSpan _timerPeriod = Timeout.InfiniteTimeSpan;
		/// <summary>
		/// Incremented by every connect, disconnect and dispose; OnConnect compares it after its
		/// awaited download and drops the result if another call came in meanwhile.
		/// </summary>
		private int _connectionGeneration;
		private bool _disposed;
		private readonly Dictionary<string, MetronomeClock> _metronomesByName = new(StringComparer.OrdinalIgnoreCase);
		public Database Database { get; set; } = new();
		/// <summary>
		/// Starts true; only a completed OnConnect sets it false.
		/// </summary>
		public bool Disconnected { get; private set; } = true;

		public ConnectorSession() : this(TimeProvider.System) { }

		internal ConnectorSession(TimeProvider time)
		{
			_time = time ?? throw new ArgumentNullException(nameof(time));
			// Created stopped; ScheduleTimer arms it once the session is connected.
			_timer = time.CreateTimer(_ => Tick(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
		}

		public override bool OnCanHandle(IHandle handle) => OvermindPath.IsOvermind(handle.Path);
		/// <summary>
		/// Reference paths are never registered again; only definition paths are.
		/// </summary>
		public bool ShouldRegisterAgain(string path) => !OvermindPath.Parse(path).IsReference;

		/// <summary>
		/// Holds the lock for the whole pass, so registrations and writes never see a half-advanced
		/// set of handles.
		/// </summary>
		private void Tick()
		{
			lock (_sync)
			{
				if (Disconnected || _disposed) return;
				var utcNow = _time.GetUtcNow().UtcDateTime;
				var timestamp = _time.GetTimestamp();
				foreach (var handle in _handlesByName.Values.ToArray())
				{
					if (!handle.Behavior.IsAutomaticallyManaged) continue;
					try
					{
						// Publishes only when Advance reports a change; clearing LastError lets a
						// later failure be reported again.
						if (Advance(handle, utcNow, timestamp))
						{
							handle.LastError = null;
							Publish(handle, handledDate: utcNow);
						}
					}
					catch (Exception ex)
					{
						// A failure repeating the same message on every tick is logged and
						// published as SpecificError once, until a success or a different message resets
						// LastError.
						if (handle.LastError != ex.Message)
						{
							handle.LastError = ex.Message;
							ReportError(handle.Handle.Path, ex);
							Publish(handle, HandleStatus.SpecificError, ex.Message);
						}
					}
				}
			}
		}

		/// <summary>
		/// Non-evolving behaviors breathe with no input, and unbound evolving ones evolve against
		/// wall time. A bound one evolves only when the clock's interval index passes the last one
		/// handled. For example, with last index 4 and current index 6, it evolves once at index
		/// 6's due date and skips 5.
		/// </summary>
		private bool Advance(BehavioredHandle handle, DateTime now, long timestamp)
		{
			if (handle.Behavior is not EvolvingBehavior evolving) return handle.Behavior.Breath(null);
			if (handle.Clock is null) return evolving.BreathAt(now);

			var index = handle.Clock.GetIntervalIndex(evolving.Interval, timestamp);
			if (index <= handle.LastClockInterval) return false;
			evolving.EvolveAt(handle.Clock.GetDueDate(evolving.Interval, index));
			handle.LastClockInterval = index;
			return true;
		}

		/// <summary>
		/// Resets LastModification to now and, when a metronome is named, requires its clock to
		/// exist and accept the interval. It throws FormatException otherwise. Recording the
		/// current index keeps the first tick from firing for the interval already in progress.
		/// SavePath also calls it on a throwaway handle purely to validate.
		/// </summary>
		private void BindClock(BehavioredHandle handle)
		{
			if (handle.Behavior is not EvolvingBehavior evolving) return;
			evolving.LastModification = _time.GetUtcNow().UtcDateTime;
			if (evolving.Metronome is null) return;
			if (!_metronomesByName.TryGetValue(evolving.Metronome, out var clock))
				throw new FormatException($"Le métronome '{evolving.Metronome}' est inconnu. Le créer avant d'enregistrer le handle '{evolving.Name}'.");
			clock.ValidateInterval(evolving.Interval);
			handle.Clock = clock;
			handle.LastClockInterval = clock.GetIntervalIndex(evolving.Interval, _time.GetTimestamp());
		}

		/// <summary>
		/// Period is the smallest evolving interval clamped to 1–100 ms, or 100 ms with none:
		/// intervals 250 ms and 40 ms give 40 ms, 2 s alone gives 100 ms, and 0.5 ms gives 1 ms.
		/// Callers hold the lock.
		/// </summary>
		private void ScheduleTimer()
		{
			if (Disconnected || _disposed) return;
			var period = TimeSpan.FromMilliseconds(Math.Clamp(
				_handlesByName.Values.Select(h => h.Behavior).OfType<EvolvingBehavior>().Select(b => b.Interval.TotalMilliseconds).DefaultIfEmpty(100).Min(), 1, 100));
			if (period == _timerPeriod) return;
			_timer.Change(period, period);
			_timerPeriod = period;
		}

		/// <summary>
		/// Marks the session disconnected, stops the timer and takes a new generation before the
		/// download, so ticks and requests are refused while loading.
		/// </summary>
		public override async Task<bool> OnConnect()
		{
			int generation;
			lock (_sync)
			{
				ObjectDisposedException.ThrowIf(_disposed, this);
				Disconnected = true;
				_timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
				_timerPeriod = Timeout.InfiniteTimeSpan;
				generation = ++_connectionGeneration;
			}

			if (Context?.StorageService is null)
				throw new InvalidOperationException("Le service de stockage du Hub est indisponible.");

			var database = new Database();
			// A missing stream, blank JSON or a null deserialization all leave an empty database.
			using (var stream = await Context.StorageService.DownloadFileAsync("Overmind/database.json"))
			{
				if (stream is not null)
				{
					using var reader = new StreamReader(stream);
					var json = await reader.ReadToEndAsync();
					if (!string.IsNullOrWhiteSpace(json)) database = DatabaseJson.Deserialize(json) ?? new();
				}
			}
			// Lists are made non-null so later code can Add and RemoveAll without checks.
			database.Paths ??= [];
			database.Variables ??= [];
			database.Metronomes ??= [];

			lock (_sync)
			{
				// Returns false when a newer connect, a disconnect or a dispose happened during
				// the download.
				if (generation != _connectionGeneration || _disposed) return false;
				var clocks = new Dictionary<string, MetronomeClock>(StringComparer.OrdinalIgnoreCase);
				// Every metronome is validated and duplicate names rejected before the maps are
				// touched, so a bad database throws with the session still disconnected.
				foreach (var m in database.Metronomes)
				{
					var definition = ValidateMetronome(m);
					if (!clocks.TryAdd(definition.Name, new(definition, _time)))
						throw new FormatException($"Le métronome '{definition.Name}' est défini plusieurs fois dans la base.");
				}

				_metronomesByName.Clear();
				// Registered handles are discarded on every connect.
				_handlesByName.Clear();
				foreach (var (name, clock) in clocks) _metronomesByName.Add(name, clock);
				// Replaces the saved metronomes with the trimmed, deduplicated definitions that
				// match the clock map.
				database.Metronomes = clocks.Values.Select(c => new Metronome { Name = c.Name, Span = c.Span }).ToList();

				this.Database = database;
				Disconnected = false;
				SetStatus(Status.Connected, "Overmind opérationnel");
				ScheduleTimer();
			}
			AddStateMessage($"Connector {Name} : démarrage du minuteur Overmind.");
			return true;
		}

		/// <summary>
		/// Bumping the generation makes any OnConnect still downloading return false; Database
		/// itself is kept.
		/// </summary>
		public override Task<bool> OnDisconnect()
		{
			lock (_sync)
			{
				_connectionGeneration++;
				Disconnected = true;
				_timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
				_timerPeriod = Timeout.InfiniteTimeSpan;
				_handlesByName.Clear();
				_metronomesByName.Clear();
			}
			return Task.FromResult(true);
		}

		/// <summary>
		/// Idempotent; after it, OnConnect throws ObjectDisposedException and ticks return at once.
		/// </summary>
		public override void Dispose()
		{
			lock (_sync)
			{
				if (_disposed) return;
				_disposed = true;
				_connectionGeneration++;
				Disconnected = true;
				_timer.Dispose();
				_handlesByName.Clear();
				_metronomesByName.Clear();
			}
			base.Dispose();
		}

		/// <summary>
		/// Also checks the base Status, so a status other than Connected blocks operations even
		/// when Disconnected is false.
		/// </summary>
		private void RequireConnected()
		{
			if (Disconnected || _disposed || Status != Status.Connected)
				throw new InvalidOperationException("Overmind est déconnecté.");
		}

		/// <summary>
		/// Callers hold the lock. A name already registered returns that handle. A metronome name
		/// builds a MetronomeBehavior handle on demand, keyed by that name, with the reference path
		/// as subscriber, and publishes it once so it has a snapshot. Any other name throws
		/// KeyNotFoundException.
		/// </summary>
		private BehavioredHandle Resolve(OvermindPath path)
		{
			if (_handlesByName.TryGetValue(path.Name, out var existing)) return existing;
			if (_metronomesByName.TryGetValue(path.Name, out var clock))
			{
				var metronome = new MetronomeBehavior { Name = clock.Name };
				// Uses the clock's origin so the handle beats in step with the clock.
				metronome.SetSpan(clock.Span, clock.OriginUtc);
				var handle = new BehavioredHandle(new Handle(path.ReferencePath), metronome);
				handle.Subscribers.Add(path.ReferencePath, handle.Handle);
				_handlesByName.Add(path.Name, handle);
				Publish(handle);
				return handle;
			}
			throw new KeyNotFoundException($"Le handle '{path.Name}' est inconnu. Enregistrer sa définition Defined, Evolving ou Metronome avant de l'adresser par Name.");
		}

		/// <summary>
		/// An invalid path yields null so batch grouping can proceed; the loop parses again and
		/// reports the error for that request.
		/// </summary>
		private static OvermindPath TryParsePath(IHandle handle)
		{
			try { return OvermindPath.Parse(handle.Path); }
			catch (FormatException) { return null; }
		}

		/// <summary>
		/// Responses are written by original index, so their order matches the input even though
		/// processing order changes.
		/// </summary>
		public override List<HandleRegistrationResponse> HandleHandles(IEnumerable<IHandle> handles)
		{
			var requests = handles.Select((request, index) => (request, index, path: TryParsePath(request))).ToArray();
			var responses = new HandleRegistrationResponse[requests.Length];
			// Definition names appearing more than once in the batch.
			var repeatedNames = requests
				.Where(item => item.path is { IsReference: false })
				.GroupBy(item => item.path.Name, StringComparer.OrdinalIgnoreCase)
				.Where(group => group.Count() > 1)
				.Select(group => group.Key)
				.ToHashSet(StringComparer.OrdinalIgnoreCase);

			// Metronome definitions with unique names run first, so evolving handles in the same
			// batch can bind to them. For example, [Evolving X with Metronome=Beat, Metronome
			// Beat] registers Beat first. OrderBy is stable, so the rest keep input order and the
			// last repeated definition wins.
			foreach (var (request, index, parsedPath) in requests.OrderBy(item => item.path is { IsMetronome: true } && !repeatedNames.Contains(item.path.Name) ? 0 : 1))
			{
				var response = HandleRegistrationResponse.FromHandle(request, false);
				// The lock is taken per request, so other callers can interleave between requests
				// of one batch.
				lock (_sync)
				{
					try
					{
						RequireConnected();
						var path = OvermindPath.Parse(request.Path);
						// The previous handle supplies subscribers to carry over and sets
						// HaveBeenAlreadyRegistredBefore.
						_handlesByName.TryGetValue(path.Name, out var previous);

						BehavioredHandle current;
						if (path.IsReference) current = Resolve(path);
						else
						{
							var behavior = BehaviorBase.BuildFromPath(request.Path);
							if (!behavior.Initialize()) throw new InvalidOperationException($"Impossible d'initialiser '{path.Name}'.");
							current = new(request, behavior);
							// Throws for an unknown metronome or an unsupported interval before
							// anything is stored.
							BindClock(current);
							if (behavior is MetronomeBehavior m)
							{
								// Creates or respans the clock, then restarts the behavior's own
								// origin at now.
								DefineMetronome(new Metronome { Name = path.Name, Span = m.Span });
								m.SetSpan(m.Span, _time.GetUtcNow().UtcDateTime);
							}
							else if (_metronomesByName.ContainsKey(path.Name))
							{
								// A non-metronome definition taking a metronome's name removes
								// that metronome, unless something still references it. A handle
								// naming itself as its metronome is refused, since it was just
								// bound to the clock being removed.
								if (behavior is EvolvingBehavior { Metronome: not null } evolving &&
									evolving.Metronome.Equals(path.Name, StringComparison.OrdinalIgnoreCase))
									throw new InvalidOperationException("Un handle ne peut pas remplacer le métronome auquel il doit se rattacher.");
								RemoveMetronomeDefinition(path.Name);
							}
							// Existing subscribers move to the replacement so they keep receiving
							// values.
							if (previous is not null)
								foreach (var subscriber in previous.Subscribers) current.Subscribers[subscriber.Key] = subscriber.Value;
							_handlesByName[path.Name] = current;
						}

						current.Subscribers[request.Path] = request;
						// The bare reference path is always a subscriber, so lookups by name are
						// notified too.
						current.Subscribers.TryAdd(path.ReferencePath, new Handle(path.ReferencePath));
						// Registering a reference to an already published handle keeps its last
						// status and message. Recomputing them would redraw a random evolving
						// status.
						if (!path.IsReference || current.LastSnapshot is null) Publish(current);
						else Publish(current, current.LastSnapshot.Value.Status, current.LastSnapshot.Value.StatusMessage);

						var snapshot = SnapshotFor(current, request.Path);
						response.IsRegistrationSucceeded = true;
						response.HaveBeenAlreadyRegistredBefore = previous is not null;
						response.SupportStatus = SupportStatus.Known;
						response.HandleStatus = snapshot.Status;
						response.StatusMessage = snapshot.StatusMessage;
						response.InitialValue = snapshot.Value;
						RegistrationCompatibility.SetInitialSnapshotIfSupported(response, snapshot);
						// The timer period is recomputed after every successful registration.
						ScheduleTimer();
					}
					catch (Exception ex)
					{
						// Any failure, including a disconnected session, is answered as Failed
						// with status SpecificError.
						response.IsRegistrationSucceeded = false;
						response.SupportStatus = SupportStatus.Failed;
						response.HandleStatus = HandleStatus.SpecificError;
						response.Message = response.StatusMessage = ex.Message;
						ReportError(request.Path, ex);
					}
				}
				responses[index] = response;
			}
			return responses.ToList();
		}

		/// <summary>
		/// Only Defined handles accept writes; the value goes through Breath and is then published
		/// to all subscribers. Errors are logged and returned rather than thrown.
		/// </summary>
		public override Task<WriteValueResult> WriteValue(string path, string value)
		{
			lock (_sync)
			{
				try
				{
					RequireConnected();
					var handle = Resolve(OvermindPath.Parse(path));
					if (handle.Behavior is not DefinedBehavior)
						throw new InvalidOperationException($"Seul un handle Defined accepte une écriture. Pour modifier le métronome ou la variable évolutive '{handle.Behavior.Name}', enregistrer une nouvelle définition.");
					handle.Behavior.Breath(value);
					Publish(handle);
					return Task.FromResult(new WriteValueResult { IsSuccessFull = true });
				}
				catch (Exception ex)
				{
					ReportError(path, ex);
					return Task.FromResult(new WriteValueResult { IsSuccessFull = false, ExceptionMessage = ex.Message });
				}
			}
		}

		public override HandleSnapshot? GetHandle(string path, DateTime? date = null)
		{
			lock (_sync)
			{
				try
				{
					RequireConnected();
					// Errors come back as a SpecificError snapshot carrying the message instead of an
					// exception.
					return SnapshotFor(Resolve(OvermindPath.Parse(path)), path);
				}
				catch (Exception ex)
				{
					ReportError(path, ex);
					return new HandleSnapshot(path, null, HandleStatus.SpecificError, null, DateTime.UtcNow, ex.Message, null);
				}
			}
		}

		/// <summary>
		/// Copies the last snapshot under the requested path, so each subscriber sees its own path;
		/// throws if the handle was never published.
		/// </summary>
		private static HandleSnapshot SnapshotFor(BehavioredHandle handle, string path)
		{
			var value = handle.LastSnapshot ?? throw new InvalidOperationException("Le handle ne dispose d'aucune valeur.");
			return new HandleSnapshot(path, value.Value, value.Status, value.ChangeDate, value.HandledDate, value.StatusMessage, value.Failures);
		}

		/// <summary>
		/// Publishes only if the given object is still the one registered under its behavior name,
		/// so a replaced handle is ignored. Throws when disconnected.
		/// </summary>
		public void UpdateHandle(BehavioredHandle handle)
		{
			lock (_sync)
			{
				RequireConnected();
				if (_handlesByName.TryGetValue(handle.Behavior.Name, out var current) && ReferenceEquals(handle, current))
					Publish(handle);
			}
		}

		/// <summary>
		/// Status precedence is the forced status, then the Defined status, then a random pick
		/// among evolving statuses, then Good. The change date is LastModification minus
		/// LastModificationTimeSpan, so 12:00:10 with a 5 s span gives 12:00:05.
		/// </summary>
		private void Publish(BehavioredHandle handle, HandleStatus? forcedStatus = null, string message = null, DateTime? handledDate = null)
		{
			var evolving = handle.Behavior as EvolvingBehavior;

			var status = forcedStatus ?? (handle.Behavior as DefinedBehavior)?.Status ??
				(evolving?.Statuses.Count > 0 ? evolving.Statuses[Random.Shared.Next(evolving.Statuses.Count)] : HandleStatus.Good);
			var modificationDate = handle.Behavior.LastModification - (evolving?.LastModificationTimeSpan ?? TimeSpan.Zero);

			handle.LastSnapshot = new(
				handle.Handle.Path,
				BehaviorValue.Format(handle.Behavior.Value),
				status, modificationDate, handledDate ?? _time.GetUtcNow().UtcDateTime, message ?? status.ToString(),
				null);

			// Each subscriber's handle object is updated in place, and the hub is notified once
			// per subscriber path.
			foreach (var subscriber in handle.Subscribers.ToArray())
			{
				var snapshot = SnapshotFor(handle, subscriber.Key);
				subscriber.Value.Value = snapshot.Value;
				subscriber.Value.Status = snapshot.Status;
				subscriber.Value.StatusMessage = snapshot.StatusMessage;
				subscriber.Value.ChangeDate = snapshot.ChangeDate;
				subscriber.Value.HandledDate = snapshot.HandledDate;
				Context?.NotifyHandleChanged(snapshot);
			}
		}

		private void ReportError(string path, Exception ex) =>
			AddErrorStateMessage($"Overmind '{path}' : {ex.Message}", ex.ToString());

		/// <summary>
		/// Serializes under the lock and writes outside it while holding the storage gate; failures
		/// are logged and rethrown.
		/// </summary>
		public async Task PushDatabase()
		{
			await _storageGate.WaitAsync();
			try
			{
				byte[] json;
				lock (_sync) json = DatabaseJson.Serialize(Database);
				using var stream = new MemoryStream(json, writable: false);
				if (Context?.StorageService is null)
					throw new InvalidOperationException("Le service de stockage du Hub est indisponible.");
				await Context.StorageService.StoreFileAsync("Overmind/database.json", stream);
			}
			catch (Exception ex)
			{
				AddErrorStateMessage($"Overmind : échec de sauvegarde de la base : {ex.Message}", ex.ToString());
				throw;
			}
			finally { _storageGate.Release(); }
		}

		/// <summary>
		/// Takes a full path or a bare name. It removes saved entries equal to the input or whose
		/// parsed name matches, and keeps unparsable entries. Registered handles are untouched, and
		/// storage is written only if something was removed.
		/// </summary>
		public async Task<int> RemoveSavedPath(string nameOrPath)
		{
			var name = OvermindPath.IsOvermind(nameOrPath) ? OvermindPath.Parse(nameOrPath).Name : nameOrPath?.Trim();
			if (string.IsNullOrWhiteSpace(name))
				throw new ArgumentException("Name est obligatoire.", nameof(nameOrPath));
			int removed;
			lock (_sync)
			{
				removed = Database.Paths.RemoveAll(path =>
				{
					if (string.Equals(path, nameOrPath, StringComparison.OrdinalIgnoreCase)) return true;
					try { return string.Equals(OvermindPath.Parse(path).Name, name, StringComparison.OrdinalIgnoreCase); }
					catch (FormatException) { return false; }
				});
			}
			if (removed > 0) await PushDatabase();
			return removed;
		}
		public string GetPartialEndPointPath() => "Overmind";
		public bool HaveUserInterface() => true;

		/// <summary>
		/// Returns a new, trimmed copy and never the input.
		/// </summary>
		private static Metronome ValidateMetronome(Metronome definition)
		{
			if (definition is null || string.IsNullOrWhiteSpace(definition.Name))
				throw new FormatException("Name est obligatoire pour un métronome.");
			if (definition.Span <= TimeSpan.Zero)
				throw new FormatException($"La période Span du métronome '{definition.Name}' doit être une durée strictement positive.");
			return new Metronome { Name = definition.Name.Trim(), Span = definition.Span };
		}

		public List<Metronome> GetMetronomes()
		{
			// Returns copies, so callers cannot change Database through them.
			lock (_sync) return Database.Metronomes.Select(m => new Metronome { Name = m.Name, Span = m.Span }).ToList();
		}

		/// <summary>
		/// Refuses a name already used by a metronome or a handle; returning 1 makes
		/// MutateDefinitions save.
		/// </summary>
		public Task<int> AddMetronome(Metronome definition) => MutateDefinitions(() =>
		{
			var metronome = ValidateMetronome(definition);
			if (_metronomesByName.ContainsKey(metronome.Name))
				throw new InvalidOperationException($"Le métronome '{metronome.Name}' existe déjà. Utiliser la modification pour changer sa période.");
			if (_handlesByName.ContainsKey(metronome.Name))
				throw new InvalidOperationException($"Le nom '{metronome.Name}' désigne déjà un handle. Enregistrer une définition Metronome pour le remplacer.");
			DefineMetronome(metronome);
			return 1;
		});

		/// <summary>
		/// Changes the span of an existing metronome. A metronome handle registered under the name
		/// restarts its span from now and is published.
		/// </summary>
		public Task<int> UpdateMetronome(Metronome definition) => MutateDefinitions(() =>
		{
			var metronome = ValidateMetronome(definition);
			if (!_metronomesByName.ContainsKey(metronome.Name))
				throw new KeyNotFoundException($"Le métronome '{metronome.Name}' est inconnu.");
			DefineMetronome(metronome);
			if (_handlesByName.TryGetValue(metronome.Name, out var handle) && handle.Behavior is MetronomeBehavior behavior)
			{
				behavior.SetSpan(metronome.Span, _time.GetUtcNow().UtcDateTime);
				Publish(handle);
			}
			return 1;
		});

		/// <summary>
		/// A new name adds both a clock and a database entry. For an existing name, every live and
		/// saved consumer interval is first checked against a candidate clock with the new span.
		/// Only then is the existing clock updated in place, so bound handles keep the same clock
		/// object. Single relies on the clock map and Database.Metronomes staying in agreement.
		/// </summary>
		private void DefineMetronome(Metronome definition)
		{
			var metronome = ValidateMetronome(definition);
			if (!_metronomesByName.TryGetValue(metronome.Name, out var existing))
			{
				_metronomesByName.Add(metronome.Name, new(metronome, _time));
				Database.Metronomes.Add(metronome);
				return;
			}

			var candidate = new MetronomeClock(metronome, _time);
			foreach (var consumer in ReferencingBehaviors(metronome.Name))
			{
				try { candidate.ValidateInterval(consumer.Interval); }
				catch (FormatException ex)
				{
					throw new FormatException($"Modification refusée pour le handle '{consumer.Name}' : {ex.Message}", ex);
				}
			}
			existing.UpdateSpan(metronome.Span);
			Database.Metronomes.Single(m => string.Equals(m.Name, existing.Name, StringComparison.OrdinalIgnoreCase)).Span = metronome.Span;
		}

		/// <summary>
		/// Refuses while any live or saved evolving definition references the name; returns 0 for
		/// an unknown name, otherwise the number of database entries removed.
		/// </summary>
		private int RemoveMetronomeDefinition(string name)
		{
			var consumer = ReferencingBehaviors(name).FirstOrDefault();
			if (consumer is not null)
				throw new InvalidOperationException($"Le métronome '{name}' est utilisé par le handle '{consumer.Name}'. Retirer ce rattachement avant de le supprimer ou de le remplacer.");
			if (!_metronomesByName.Remove(name)) return 0;
			return Database.Metronomes.RemoveAll(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// After removal, a metronome handle registered under the name is published as Unreachable
		/// to its subscribers and then dropped. A result of 0 skips the save.
		/// </summary>
		public Task<int> RemoveMetronome(string name) => MutateDefinitions(() =>
		{
			if (string.IsNullOrWhiteSpace(name)) throw new FormatException("Name est obligatoire pour supprimer un métronome.");
			name = name.Trim();
			var removed = RemoveMetronomeDefinition(name);
			if (removed > 0 && _handlesByName.TryGetValue(name, out var orphan) && orphan.Behavior is MetronomeBehavior)
			{
				Publish(orphan, HandleStatus.Unreachable, $"Le métronome '{name}' a été supprimé.");
				_handlesByName.Remove(name);
			}
			return removed;
		});

		/// <summary>
		/// Lazily yields live evolving handles bound to the name, then saved evolving definitions
		/// rebuilt from their paths. Unparsable saved paths are skipped, and one definition can
		/// appear both live and saved.
		/// </summary>
		private IEnumerable<EvolvingBehavior> ReferencingBehaviors(string name)
		{
			foreach (var handle in _handlesByName.Values)
				if (handle.Behavior is EvolvingBehavior evolving &&
					string.Equals(evolving.Metronome, name, StringComparison.OrdinalIgnoreCase))
					yield return evolving;
			foreach (var savedPath in Database.Paths)
			{
				OvermindPath parsed;
				try { parsed = OvermindPath.Parse(savedPath); }
				catch (FormatException) { continue; }
				if (!parsed.IsReference && parsed.Parameters.TryGetValue("Metronome", out var metronome) &&
					string.Equals(metronome.Trim(), name, StringComparison.OrdinalIgnoreCase) &&
					BehaviorBase.BuildFromPath(savedPath) is EvolvingBehavior saved)
					yield return saved;
			}
		}

		/// <summary>
		/// Validates by building, initializing and binding the behavior to a throwaway handle,
		/// which checks that its metronome exists and accepts its interval. It then replaces any
		/// saved path of the same name without registering a handle.
		/// </summary>
		public Task<int> SavePath(string path) => MutateDefinitions(() =>
		{
			var parsed = OvermindPath.Parse(path);
			var behavior = BehaviorBase.BuildFromPath(path);
			if (!behavior.Initialize()) throw new FormatException($"Impossible d'initialiser le handle '{parsed.Name}'.");
			BindClock(new BehavioredHandle(new Handle(path), behavior));
			Database.Paths.RemoveAll(saved =>
			{
				try { return string.Equals(OvermindPath.Parse(saved).Name, parsed.Name, StringComparison.OrdinalIgnoreCase); }
				catch (FormatException) { return false; }
			});
			Database.Paths.Add(path);
			return 1;
		});

		/// <summary>
		/// Applies the mutation and serializes under the lock, then stores outside it while holding
		/// the storage gate. A result of 0 skips the save. If storing fails, the in-memory change
		/// stays and the error is logged as applied but not saved before being rethrown.
		/// </summary>
		private async Task<int> MutateDefinitions(Func<int> mutation)
		{
			await _storageGate.WaitAsync();
			var changed = false;
			try
			{
				int result;
				byte[] json;
				lock (_sync)
				{
					RequireConnected();
					result = mutation();
					if (result == 0) return 0;
					changed = true;
					json = DatabaseJson.Serialize(Database);
				}
				using var stream = new MemoryStream(json, writable: false);
				if (Context?.StorageService is null)
					throw new InvalidOperationException("Le service de stockage du Hub est indisponible.");
				await Context.StorageService.StoreFileAsync("Overmind/database.json", stream);
				return result;
			}
			catch (Exception ex)
			{
				var state = changed ? "modification appliquée en mémoire mais non sauvegardée" : "modification refusée";
				AddErrorStateMessage($"Overmind : {state} : {ex.Message}", ex.ToString());
				throw;
			}
			finally { _storageGate.Release(); }
		}
	}
}
