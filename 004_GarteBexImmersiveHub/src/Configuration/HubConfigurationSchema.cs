/*
 * Rewrites a hub configuration document from the legacy layout into the current one, and reads or
 * writes JSON through colon-separated paths. Migrate works on a copy. It first turns Key/Value
 * property arrays under the hub object, its connectors and its sessions into plain objects. It
 * then walks the alias table in order, moving each legacy value to its canonical path, merging
 * when both exist, and pruning emptied parents. Get and Set match each path segment
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GarteBex.Immersive.Hub.Configuration;

public static class HubConfigurationSchema
{
    /// <summary>
    /// Order matters: specific entries run before the catch-all Hub/HubSettings pair, so a key such
    /// as HubSettings:Name has already moved when the rest of HubSettings merges into Hub. The flag
    /// marks values stored as seconds in the old layout.
    /// </summary>
    private static readonly (string Canonical, string Legacy, bool Duration)[] Aliases =
    {
        ("Hub:Name", "HubSettings:Name", false),
        ("Hub:Authentication:RestFrontageUrl", "HubSettings:TokenValidatorRestFrontage", false),
        ("Hub:Authentication:JWTSecurityKey", "HubSettings:JWTSecurityKey", false),
        ("Hub:Processing:Interval", "HubSettings:LoopIdleTime", true),
        ("Hub:Processing:MaxHandlesPerCycle", "HubSettings:MaxNumberOfProcessedHandlerByLoop", false),
        ("Hub:Processing:FailedHandleRetryInterval", "HubSettings:SpanBetweenFailedHandleAnalyse", true),
        ("Hub:Processing:HandlesStateLogInterval", "HubSettings:SpanBetweenHandlesStateLog", true),
        ("Hub:Realtime:Enabled", "HubSettings:ActivateWebSocketCommunication", false),
        ("Hub:Realtime:MaxNotificationsPerSession", "HubSettings:MaxNumberOfNotificationsSendedToSession", false),
        ("Hub:Realtime:LogNotificationDelay", "HubSettings:LogNotificationDelay", false),
        ("Hub:Realtime", "HubSettings:HandleBroadcastOptions", false),
        ("Hub:UI:LoginAnimated", "HubSettings:IsLoginAnimated", false),
        ("Hub:ApiDocumentation", "ApiDocumentation", false),
        ("Hub:ConnectorUpload", "ConnectorUpload", false),
        ("Hub:IOSettings", "IOSettings", false),
        ("Hub:LogsSettings", "LogsSettings", false),
        ("Security:Cors:Origins", "Cors:AllowedOrigins", false),
        ("Security:ServerCertificateValidation", "ServerCertificateValidation", false),
        ("Hub", "HubSettings", false)
    };

    /// <summary>Legacy alias mappings. Canonical values win over legacy ones.</summary>
    public static IEnumerable<(string Canonical, string Legacy, bool Duration)> Mappings => Aliases;

    public static JObject Migrate(JObject document)
    {
        // The deep clone leaves the caller's document unchanged.
        var root = (JObject)document.DeepClone();
        // Both names are scanned because property arrays may sit under either the old or the new
        // hub object.
        foreach (var legacyObjectName in new[] { "Hub", "HubSettings" })
        {
            if (Get(root, legacyObjectName) is not JObject legacyObject) continue;
            ConvertProperties(legacyObject);
            foreach (var collectionName in new[] { "Connectors", "Sessions" })
            {
                if (Get(legacyObject, collectionName) is not JArray collection) continue;
                foreach (var item in collection.OfType<JObject>()) ConvertProperties(item);
            }
        }

        foreach (var alias in Aliases)
        {
            var legacy = Get(root, alias.Legacy);
            if (legacy is null) continue;
            var canonical = Get(root, alias.Canonical);
            // A numeric seconds value becomes a constant-format TimeSpan string, so 5 becomes
            // 00:00:05 and 1.5 becomes 00:00:01.5000000. When a canonical value is present it is
            // left as it is, since a scalar canonical value replaces the legacy one anyway.
            if (canonical is null && alias.Duration && legacy.Type != JTokenType.String)
                legacy = new JValue(TimeSpan.FromSeconds(legacy.Value<double>()).ToString("c", CultureInfo.InvariantCulture));
            Set(root, alias.Canonical, canonical is null ? legacy.DeepClone() : Merge(legacy, canonical));

            // The value's parent is its JProperty. Removing it, and then any owner objects left
            // empty up to the root, leaves no hollow legacy sections behind.
            JContainer property = Get(root, alias.Legacy)?.Parent;
            JObject owner = property?.Parent as JObject;
            property?.Remove();
            while (owner != null && owner != root && !owner.HasValues)
            {
                JContainer ownerProperty = owner.Parent;
                owner = ownerProperty?.Parent as JObject;
                ownerProperty?.Remove();
            }
        }
        return root;
    }

    /// <summary>
    /// Recursive merge in which current wins. Object members match case-insensitively and keep the
    /// old spelling; scalars or mismatched kinds return current.
    /// </summary>
    private static JToken Merge(JToken old, JToken current)
    {
        if (old is JObject oldObject && current is JObject currentObject && currentObject.HasValues)
        {
            var merged = (JObject)oldObject.DeepClone();
            foreach (var property in currentObject.Properties())
            {
                var existing = merged.Property(property.Name, StringComparison.OrdinalIgnoreCase);
                if (existing is null) merged.Add(property.Name, property.Value.DeepClone());
                else existing.Value = Merge(existing.Value, property.Value);
            }
            return merged;
        }

        // Arrays merge by index and keep the longer tail, so old [a, b, c] with current [x] gives
        // [x, b, c].
        if (old is JArray oldArray && current is JArray currentArray && currentArray.Count > 0)
        {
            return new JArray(Enumerable.Range(0, Math.Max(oldArray.Count, currentArray.Count))
                .Select(index => index >= currentArray.Count ? oldArray[index].DeepClone()
                                 : index >= oldArray.Count ? currentArray[index].DeepClone()
                                 : Merge(oldArray[index], currentArray[index])));
        }
        return current.DeepClone();
    }

    private static void ConvertProperties(JObject owner)
    {
        // Only the legacy array form is converted. An empty key or a case-insensitive duplicate
        // makes ToObject throw, which aborts Migrate.
        if (Get(owner, "Properties") is not JArray legacy) return;
        Set(owner, "Properties", PropertyListConverter.ToObject(legacy.ToObject<List<Property>>()));
    }

    /// <summary>
    /// Returns null when a segment is missing or an intermediate token is not an object. A JSON
    /// null gives a JValue, not null.
    /// </summary>
    public static JToken Get(JObject root, string path)
    {
        JToken current = root;
        foreach (var segment in path.Split(':'))
            current = (current as JObject)?.GetValue(segment, StringComparison.OrdinalIgnoreCase);
        return current;
    }

    /// <summary>
    /// Missing or non-object intermediate segments are replaced by new objects, and an existing
    /// final key keeps its spelling. For example, Set on hub:name rewrites an existing Hub:Name
    /// member.
    /// </summary>
    public static void Set(JObject root, string path, JToken value)
    {
        string[] parts = path.Split(':');
        foreach (var segment in parts[..^1])
        {
            if (root.GetValue(segment, StringComparison.OrdinalIgnoreCase) is not JObject child)
                root[segment] = child = new JObject();
            root = child;
        }
        var existing = root.Property(parts[^1], StringComparison.OrdinalIgnoreCase);
        root[existing?.Name ?? parts[^1]] = value;
    }
}
