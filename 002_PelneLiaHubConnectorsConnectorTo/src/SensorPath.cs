/*
 * Checks the configured path prefix and splits a sensor path into a device number and a lowercase
 * variable name. Both methods throw FormatException, and the prefix returned by Prefix is the one
 * Parse expects.
 */
using System.Text.RegularExpressions;

namespace PelneLia.Hub.Connectors.ConnectorToBuildingSensorSimulator;

internal readonly record struct SensorPath(int DeviceId, string Property)
{
    /// <summary>
    /// The id must start with 1–9, so zero and leading zeros fail. \z also rejects a trailing
    /// newline, which $ would allow.
    /// </summary>
    private static readonly Regex Suffix = new("^(?<id>[1-9][0-9]*)(?:/(?<property>[A-Za-z][A-Za-z0-9_]*))?\\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    internal static string Prefix(string? pattern)
    {
        string value = string.IsNullOrWhiteSpace(pattern) ? "BuildingSensor://" : pattern;
        if (!Regex.IsMatch(value, "^[A-Za-z][A-Za-z0-9+.-]*://\\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            throw new FormatException("Pattern doit être un préfixe, par exemple BuildingSensor://.");
        return value;
    }
    internal static SensorPath Parse(string path, string prefix)
    {
        if (path is null || path.Length > 512 || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new FormatException($"Utiliser {prefix}{{identifiant}}/{{variable}}.");
        Match match = Suffix.Match(path[prefix.Length..]);
        // TryParse is still needed because the regex allows digit strings beyond int range, such
        // as "99999999999".
        if (!match.Success || !int.TryParse(match.Groups["id"].Value, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int id))
            throw new FormatException("Le Path attend un identifiant entier positif et une variable facultative, sans query ni fragment.");
        string property = match.Groups["property"].Success ? match.Groups["property"].Value.ToLowerInvariant() : "value";
        return new(id, property);
    }
}
