/*
 * Names a connector package by id, version, runtime and content hash, each defaulting to empty
 * rather than null.
 */
namespace GarteBex.Immersive.Hub.Configuration;

public sealed class ConnectorPackageReference
{
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string Runtime { get; set; } = "";
    public string ContentSha256 { get; set; } = "";
}
