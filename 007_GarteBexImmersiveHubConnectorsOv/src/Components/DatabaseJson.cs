/*
 * Reads and writes a Database as JSON with one shared options instance. Reading ignores
 * property-name case, skips comments and accepts trailing commas, and writing produces UTF-8
 * bytes.
 */
using System.Text.Json;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Components;

internal static class DatabaseJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    public static Database Deserialize(string json) => JsonSerializer.Deserialize<Database>(json, Options);
    public static byte[] Serialize(Database database) => JsonSerializer.SerializeToUtf8Bytes(database, Options);
}
