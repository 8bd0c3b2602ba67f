/*
 * Turns a configured path into an MQTT read topic and write topic and enforces the broker's topic
 * rules. Parse strips the prefix that NormalizePrefix checked, percent-decodes the topic and
 * appends the read and write suffixes from settings. An optional WriteTopic query can replace the
 * write topic. Both topics are then validated, and the read topic must match the filter that
 * ValidateFilter accepted. EncodeTopic produces the percent form that Decode reads back.
 */
using System.Text;

namespace GarteBex.Immersive.Hub.Connectors.MQTT;

internal sealed record MqttAddress(string Topic, string ReadTopic, string WriteTopic, string? ExplicitWriteTopic)
{
    /// <summary>
    /// Strict UTF-8 without a BOM: invalid bytes throw instead of becoming replacement characters,
    /// which Decode relies on to reject bad encodings.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    public static string NormalizePrefix(string prefix)
    {
        var p = string.IsNullOrWhiteSpace(prefix) ? "Mqtt://" : prefix;
        if (!p.EndsWith("://", StringComparison.Ordinal) || !Uri.CheckSchemeName(p[..^3]))
            throw new FormatException("Pattern doit être un préfixe de type Mqtt://.");
        return p;
    }

    public static MqttAddress Parse(string path, MqttSettings settings)
    {
        if (string.IsNullOrEmpty(path) || !path.StartsWith(settings.Prefix, StringComparison.OrdinalIgnoreCase))
            throw new FormatException("Le Path doit commencer par " + settings.Prefix + ".");

        var rest = path[settings.Prefix.Length..];
        // Only the first ? separates topic from query, so a literal ? in the topic must be written
        // as %3F.
        var q = rest.IndexOf('?');
        var topic = Decode(q < 0 ? rest : rest[..q]);
        ValidateTopic(topic);
        var readTopic = topic + settings.ReadSuffix;
        var writeTopic = topic + settings.WriteSuffix;
        string? explicitWriteTopic = null;
        if (q >= 0)
        {
            var query = rest[(q + 1)..];
            var eq = query.IndexOf('=');
            if (eq < 0 || query.Contains('&') || !query[..eq].Equals("WriteTopic", StringComparison.OrdinalIgnoreCase))
                throw new FormatException("Seul le paramètre ?WriteTopic=topic-encodé est accepté.");
            // The explicit write topic replaces the suffixed one and gets no WriteSuffix; an empty
            // value fails ValidateTopic below.
            writeTopic = explicitWriteTopic = Decode(query[(eq + 1)..]);
        }
        ValidateTopic(readTopic);
        ValidateTopic(writeTopic);
        // Only the read topic is checked against the filter.
        if (!Matches(readTopic, settings.Filter))
            throw new FormatException($"Le topic '{readTopic}' n’est pas couvert par TopicFilter '{settings.Filter}'.");
        return new(topic, readTopic, writeTopic, explicitWriteTopic);
    }

    /// <summary>
    /// Every byte is escaped, even letters: "a/b" becomes "%61%2F%62", which Decode turns back into
    /// "a/b".
    /// </summary>
    public static string EncodeTopic(string topic) =>
        string.Concat(Utf8.GetBytes(topic).Select(b => $"%{b:X2}"));

    public static void ValidateTopic(string topic)
    {
        // 65535 is the largest byte length an MQTT UTF-8 string can hold.
        if (string.IsNullOrEmpty(topic) || topic.IndexOfAny(['#', '+', '\0']) >= 0 || Utf8.GetByteCount(topic) > ushort.MaxValue)
            throw new FormatException("Un topic doit être non vide, sans joker + ou # ni caractère nul, et tenir dans 65535 octets UTF-8.");
    }

    public static void ValidateFilter(string filter)
    {
        if (string.IsNullOrEmpty(filter) || filter.Contains('\0') || Utf8.GetByteCount(filter) > ushort.MaxValue)
            throw new FormatException("TopicFilter doit être un filtre MQTT non vide.");
        var parts = filter.Split('/');
        for (var i = 0; i < parts.Length; i++)
            if (parts[i].Contains('#') && (parts[i] != "#" || i != parts.Length - 1) || parts[i].Contains('+') && parts[i] != "+")
                throw new FormatException("Dans TopicFilter, + occupe un niveau complet ; # occupe le dernier niveau complet.");
    }

    public static bool Matches(string topic, string filter)
    {
        // As MQTT requires, topics starting with $ are not matched by a wildcard in the first
        // filter level.
        if (topic.StartsWith('$') && (filter.StartsWith('#') || filter.StartsWith('+')))
            return false;
        var tp = topic.Split('/');
        var fp = filter.Split('/');
        for (var i = 0; i < fp.Length; i++)
        {
            // # matches the rest, including nothing: "a/#" matches "a" because the loop reaches #
            // before it runs out of topic levels.
            if (fp[i] == "#") return true;
            if (i >= tp.Length || (fp[i] != "+" && !fp[i].Equals(tp[i], StringComparison.Ordinal))) return false;
        }
        // Without #, the level counts must agree, so "a/+" matches "a/b" but not "a/b/c".
        return tp.Length == fp.Length;
    }

    private static string Decode(string value)
    {
        using var ms = new MemoryStream();
        for (var i = 0; i < value.Length;)
        {
            if (value[i] == '%')
            {
                // A % needs two hex digits after it; a trailing "%4" throws.
                if (i + 2 >= value.Length || !byte.TryParse(value.AsSpan(i + 1, 2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out var b))
                    throw new FormatException("Encodage URL invalide dans le Path ; encodez un % littéral avec %25.");
                ms.WriteByte(b);
                i += 3;
            }
            else
            {
                var next = value.IndexOf('%', i);
                if (next < 0) next = value.Length;
                // Literal text and escaped bytes go into one byte stream, so escapes may spell out
                // a multi-byte character, and the whole stream is decoded at the end.
                ms.Write(Utf8.GetBytes(value[i..next]));
                i = next;
            }
        }
        // The strict decoder rejects broken sequences such as a lone "%C3".
        try { return Utf8.GetString(ms.ToArray()); }
        catch (DecoderFallbackException) { throw new FormatException("Le topic encodé doit être un texte UTF-8 valide."); }
    }
}
