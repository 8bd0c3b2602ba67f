/*
 * Wraps a path string, and ToString returns it so lists display the path.
 */
namespace ConnectorTester.Controls;
public sealed class PathItem
{
    public string Path { get; set; } = string.Empty;
    public override string ToString() => Path;
}
