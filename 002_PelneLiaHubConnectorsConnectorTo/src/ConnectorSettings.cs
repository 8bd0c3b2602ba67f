/*
 * Builds the connector's settings from a connection string, a path pattern and a connector
 * definition. It checks that the address is an absolute HTTP(S) URL, fixes its trailing slash and
 * asks SensorPath for the path prefix. It then reads three integer properties, each with a default
 * and a range, and throws FormatException on any bad value.
 */
using GarteBex.Immersive.Hub.Configuration;

namespace PelneLia.Hub.Connectors.ConnectorToBuildingSensorSimulator;

internal sealed record ConnectorSettings(Uri BaseUri, string Prefix, int PollSeconds, int TimeoutSeconds, int StaleSeconds)
{
    internal static ConnectorSettings Parse(string connection, string pattern, ConnectorDefinition definition)
    {
        // Rejects relative URLs, other schemes, and any user info, query or fragment.
        if (!Uri.TryCreate(connection, UriKind.Absolute, out Uri? address) || address.Scheme is not ("http" or "https") ||
            address.UserInfo.Length > 0 || address.Query.Length > 0 || address.Fragment.Length > 0)
        {
            throw new FormatException("ConnectionString doit être l’URL HTTP(S) de l’API, sans identifiants, query ni fragment.");
        }
        return new(new($"{address.AbsoluteUri.TrimEnd('/')}/"), SensorPath.Prefix(pattern),
            Setting(definition, "PollIntervalSeconds", 2, 1, 3600),
            Setting(definition, "RequestTimeoutSeconds", 5, 1, 60),
            Setting(definition, "StaleAfterSeconds", 30, 5, 86400));
    }
    private static int Setting(ConnectorDefinition definition, string key, int fallback, int minimum, int maximum)
    {
        // A null definition, a null property list or a missing key gives null, which means the
        // default is used. Keys match case-sensitively, and the first match wins.
        string? raw = definition?.Properties?.FirstOrDefault(p => p.Key == key)?.Value;
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        // NumberStyles.None rejects signs and surrounding spaces, so "+5" and " 5" throw. "0" for
        // PollIntervalSeconds fails its minimum of 1.
        if (!int.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int value) || value < minimum || value > maximum)
            throw new FormatException($"{key} doit être un entier entre {minimum} et {maximum}.");
        return value;
    }
}
