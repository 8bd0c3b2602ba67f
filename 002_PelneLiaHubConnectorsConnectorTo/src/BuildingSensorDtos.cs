/*
 * Shapes for JSON from the sensor service: a device has its own value, unit and timestamp, plus
 * optional named variables that each have the same three fields.
 */
namespace PelneLia.Hub.Connectors.ConnectorToBuildingSensorSimulator;

internal sealed class DeviceDto
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public string? Value { get; set; }
    public string? Unit { get; set; }
    public DateTimeOffset? TimestampUtc { get; set; }
    public List<VariableDto>? Variables { get; set; }
}

internal sealed class VariableDto
{
    public string Name { get; set; } = "";
    public string? Value { get; set; }
    public string? Unit { get; set; }
    public DateTimeOffset? TimestampUtc { get; set; }
}
/// <summary>
/// Holds a single reading together with its device type. Its timestamp is a DateTime, not the
/// DateTimeOffset used in the DTOs.
/// </summary>
internal sealed record SourceValue(string? Value, DateTime? TimestampUtc, string? Unit, string? DeviceType);
internal sealed record SceneResult(bool Success, int DeviceId);
