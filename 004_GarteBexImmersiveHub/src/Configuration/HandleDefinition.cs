/*
 * Pairs a handle path with a value for configuration; both start as null.
 */
using System.Diagnostics;

namespace GarteBex.Immersive.Hub.Configuration;

[DebuggerDisplay("{Path} : {Value}")]
public class HandleDefinition
{
    public string Path { get; set; }
    public string Value { get; set; }
}
