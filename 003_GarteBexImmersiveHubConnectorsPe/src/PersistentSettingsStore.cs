/*
 * Keeps the saved settings in memory, keyed by path regardless of case, while holding an exclusive
 * lease on their file. OpenAsync reads and checks the whole file before it builds the store around
 * the lease. UpsertAsync saves a changed copy through the lease and only then swaps it in, so
 * readers never see an unsaved change.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using GarteBex.Immersive.Hub.IO;

namespace GarteBex.Immersive.Hub.Connectors.PersistentSettings;

internal sealed class PersistentSettingsStore : IAsyncDisposable
{
    private readonly IStorageFileLease _lease;
    /// <summary>
    /// The map is replaced as a whole and never changed in place, so TryGet and Count always read a
    /// consistent snapshot. volatile makes each new map visible to other threads.
    /// </summary>
    private volatile Dictionary<string, PersistentSettingRecord> _records;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public PersistentSettingsStore(IStorageFileLease lease, Dictionary<string, PersistentSettingRecord> records)
    {
        _lease = lease;
        _records = records;
    }

    internal CancellationToken Lost => _lease.Lost;
    internal int Count => _records.Count;

    internal static async Task<PersistentSettingsStore> OpenAsync(IStorageService storage, PersistentSettingsOptions options)
    {
        var lease = await storage.OpenExclusiveFileAsync(options.StoragePath).ConfigureAwait(false);
        try
        {
            List<PersistentSettingRecord>? loaded;
            await using (var input = await lease.ReadAsync(lease.Lost).ConfigureAwait(false))
                loaded = input is null
                    ? []
                    : await JsonSerializer.DeserializeAsync<List<PersistentSettingRecord>>(input, JsonOptions, lease.Lost).ConfigureAwait(false);

            // A file holding JSON null ends up here; a missing file gives an empty list instead.
            if (loaded is null) throw new JsonException("Le fichier de réglages doit contenir un tableau JSON.");
            var records = new Dictionary<string, PersistentSettingRecord>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in loaded)
            {
                if (item is null || item.Value is null || item.UpdatedUtc == default)
                    throw new JsonException("Un réglage enregistré est incomplet. Le stockage n'a pas été modifié.");
                var path = options.ValidatePath(item.Path);
                // Unspecified timestamps are taken as already UTC, while local ones are converted.
                // Duplicates are checked after ValidatePath, so two entries that differ only in
                // case collide.
                if (!records.TryAdd(path, item with { Path = path, UpdatedUtc = item.UpdatedUtc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(item.UpdatedUtc, DateTimeKind.Utc) : item.UpdatedUtc.ToUniversalTime() }))
                    throw new JsonException($"Réglage dupliqué dans le stockage : {path}.");
            }
            // Even a valid file is rejected if the lease was lost during the read.
            lease.Lost.ThrowIfCancellationRequested();
            return new(lease, records);
        }
        catch
        {
            // Any failure releases the lease, so the file lock is not kept.
            await lease.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal bool TryGet(string path, out PersistentSettingRecord record)
        => _records.TryGetValue(path, out record!);

    internal async Task<PersistentSettingRecord> UpsertAsync(string path, string? value)
    {
        _lease.Lost.ThrowIfCancellationRequested();
        var record = new PersistentSettingRecord { Path = path, Value = value ?? string.Empty, UpdatedUtc = DateTime.UtcNow };
        // The change is made on a copy, so a failed or cancelled write leaves _records unchanged.
        var candidate = new Dictionary<string, PersistentSettingRecord>(_records, StringComparer.OrdinalIgnoreCase) { [path] = record };
        using (var data = new MemoryStream())
        {
            // Entries are written sorted by path, ignoring case, so the file order stays stable.
            await JsonSerializer.SerializeAsync(data, candidate.Values.OrderBy(item => item.Path, StringComparer.OrdinalIgnoreCase), JsonOptions, _lease.Lost).ConfigureAwait(false);
            data.Position = 0;
            await _lease.WriteAsync(data, _lease.Lost).ConfigureAwait(false);
        }
        _lease.Lost.ThrowIfCancellationRequested();
        _records = candidate;
        return record;
    }

    public ValueTask DisposeAsync() => _lease.DisposeAsync();
}
