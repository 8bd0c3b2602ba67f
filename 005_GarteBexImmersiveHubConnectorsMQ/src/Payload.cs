/*
 * Converts MQTT message bytes into a text value with a timestamp, and text back into message
 * bytes. It handles three formats: plain text, bare JSON, and an envelope object with Value,
 * Timestamp and Invaliddata fields. Decode returns JSON values other than strings as their raw
 * JSON text, which Encode can parse again.
 */
using System.Text;
using System.Text.Json;

namespace GarteBex.Immersive.Hub.Connectors.MQTT;

internal sealed record MqttValue(string? Value, DateTime Timestamp);

internal static class MqttPayload
{
    private static readonly UTF8Encoding Utf8 = new(false, true);

    public static MqttValue Decode(byte[] bytes, PayloadFormat format, DateTime received)
    {
        // Invalid UTF-8 throws here because the decoder is strict.
        var raw = Utf8.GetString(bytes);
        if (format == PayloadFormat.Text) return new(raw, received);
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        // Text and bare JSON keep the receive time; only the envelope can supply its own
        // timestamp.
        var timestamp = received;
        if (format == PayloadFormat.JsonEnvelope)
        {
            if (root.ValueKind != JsonValueKind.Object) throw new FormatException("Le message attend un objet JSON contenant Value.");
            JsonElement? value = null;
            foreach (var property in root.EnumerateObject())
            {
                // Field names match case-insensitively. Invaliddata must be a boolean, and true
                // rejects the whole message.
                if (property.Name.Equals("Invaliddata", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                    throw new FormatException("Invaliddata doit être un booléen.");
                if (property.Name.Equals("Invaliddata", StringComparison.OrdinalIgnoreCase) && property.Value.GetBoolean())
                    throw new FormatException("La source indique Invaliddata=true.");
                // Timestamp may be null or an ISO 8601 string and is converted to UTC; if the
                // field appears twice, the last one wins.
                if (property.Name.Equals("Timestamp", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind != JsonValueKind.Null &&
                    !(property.Value.ValueKind == JsonValueKind.String && property.Value.TryGetDateTimeOffset(out var parsed)))
                    throw new FormatException("Timestamp doit être une date ISO 8601.");
                else if (property.Name.Equals("Timestamp", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind != JsonValueKind.Null)
                    timestamp = property.Value.GetDateTimeOffset().UtcDateTime;
                if (property.Name.Equals("Value", StringComparison.OrdinalIgnoreCase))
                {
                    if (value.HasValue) throw new FormatException("Le champ Value est présent plusieurs fois.");
                    value = property.Value;
                }
            }
            if (value is not JsonElement v) throw new FormatException("Le champ Value est absent du message.");
            root = v;
        }
        // Strings come back unquoted and null stays null; anything else keeps its JSON text, so 42
        // becomes "42".
        var text = root.ValueKind switch { JsonValueKind.String => root.GetString(), JsonValueKind.Null => null, _ => root.GetRawText() };
        return new(text, timestamp);
    }

    public static string Encode(string input, PayloadFormat format)
    {
        if (format == PayloadFormat.Text) return input ?? "";
        if (format == PayloadFormat.Json)
        {
            // Invalid JSON throws, and a null input encodes as the JSON literal null.
            using var doc = JsonDocument.Parse(input ?? "null");
            return doc.RootElement.GetRawText();
        }
        object value;
        // Input that parses as JSON is embedded as that value, and anything else as a string:
        // "21.5" gives Value 21.5, while "on" gives Value "on". Clone keeps the element usable
        // after the document is disposed.
        try { using var doc = JsonDocument.Parse(input ?? "null"); value = doc.RootElement.Clone(); } catch (JsonException) { value = input!; }
        // Each outgoing envelope is stamped with the current UTC time and marked as valid.
        return JsonSerializer.Serialize(new { Value = value, Timestamp = DateTime.UtcNow, Invaliddata = false });
    }
}
