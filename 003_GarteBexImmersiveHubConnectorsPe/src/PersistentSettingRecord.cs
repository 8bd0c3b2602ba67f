/*
 * A saved setting's path, value and last write time in UTC.
 */
namespace GarteBex.Immersive.Hub.Connectors.PersistentSettings;

internal sealed record PersistentSettingRecord
{
    public string Path { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public DateTime UpdatedUtc { get; init; }
}
