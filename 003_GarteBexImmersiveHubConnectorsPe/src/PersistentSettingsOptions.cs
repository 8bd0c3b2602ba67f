/*
 * Builds the connector's immutable settings from the configured properties and checks handle paths
 * against them. Parse merges properties with the fallback arguments, letting properties win. It
 * checks the prefix and the storage identity, then derives the hub storage path and an optional
 * log filter. ValidatePath then checks each path and returns it with the canonical prefix.
 */
using System.Text.RegularExpressions;
using GarteBex.Immersive.Hub.Configuration;

namespace GarteBex.Immersive.Hub.Connectors.PersistentSettings;

internal sealed record PersistentSettingsOptions(
    string Prefix,
    string StoragePath,
    bool LogWrites,
    Regex? LogPaths)
{
    internal static PersistentSettingsOptions Parse(
        string name,
        string? pattern,
        IEnumerable<Property>? properties,
        bool logWrites,
        string? logPaths)
    {
        var config = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in properties ?? [])
        {
            // Keys are compared ignoring case, so StorageKey and storagekey together count as a
            // duplicate; blank keys are skipped.
            if (!string.IsNullOrWhiteSpace(property.Key) && !config.TryAdd(property.Key, property.Value))
                throw new FormatException("Paramètre déclaré plusieurs fois : " + property.Key + ".");
        }

        if (config.ContainsKey("StorageFilePath"))
            throw new FormatException("StorageFilePath n'est plus utilisé. Importer l'ancien JSON dans le stockage du Hub et utiliser StorageKey.");

        // Keep the URL-like pattern value and emit it as the registration prefix.
        var prefix = string.IsNullOrWhiteSpace(pattern) ? "PersistentSettings://" : pattern.Trim();
        if (!Regex.IsMatch(prefix, @"\A[A-Za-z][A-Za-z0-9+.-]*://\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            throw new FormatException("Pattern doit être un préfixe URL, par exemple PersistentSettings:// ou SiteSettings://.");

        // StorageKey selects a reusable settings collection; the connector name is the deterministic default.
        var logicalIdentity = config.GetValueOrDefault("StorageKey");
        logicalIdentity = string.IsNullOrWhiteSpace(logicalIdentity) ? name.Trim() : logicalIdentity.Trim();
        // Applies to the fallback name too, so a blank connector name with no StorageKey is
        // rejected.
        if (string.IsNullOrWhiteSpace(logicalIdentity) || logicalIdentity is "." or ".." || logicalIdentity.Length > 128 || logicalIdentity.Any(char.IsControl))
            throw new FormatException("StorageKey (ou le nom du connecteur) doit contenir de 1 à 128 caractères, sans caractères de contrôle.");

        // A configured value overrides the logWrites argument; bool.TryParse accepts True or FALSE
        // in any case.
        if (config.TryGetValue("IsFullLogActivated", out var fullLog) && !bool.TryParse(fullLog, out logWrites))
            throw new FormatException("IsFullLogActivated doit valoir true ou false.");

        if (config.TryGetValue("LogExceptionsRegExp", out var filter))
            logPaths = filter;
        // A whitespace-only filter disables path filtering. An invalid expression makes the Regex
        // constructor throw ArgumentException rather than FormatException.
        var matcher = string.IsNullOrWhiteSpace(logPaths) ? null : new Regex(logPaths, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

        // Lowercasing and escaping make the key a single file name, such as ReglagesBatiment
        // becoming PersistentSettings/reglagesbatiment.json. Keys differing only in case share one
        // storage.
        return new PersistentSettingsOptions(prefix,
            "PersistentSettings/" + Uri.EscapeDataString(logicalIdentity.ToLowerInvariant()) + ".json",
            logWrites,
            matcher);
    }

    internal string ValidatePath(string? path)
    {
        // Rejects surrounding whitespace, control characters, a wrong prefix (compared ignoring
        // case) and an empty or blank setting name.
        if (string.IsNullOrWhiteSpace(path) || path != path.Trim() || path.Any(char.IsControl) ||
            !path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(path[Prefix.Length..]))
        {
            throw new FormatException($"Path invalide. Utiliser {Prefix} suivi du nom du réglage, par exemple {Prefix}Batiment/TemperatureConfort.");
        }

        return Prefix + path[Prefix.Length..];
    }
}
