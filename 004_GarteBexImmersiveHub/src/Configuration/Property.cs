/*
 * One key/value pair of a settings property list; both parts are strings.
 */
using System.Diagnostics;

namespace GarteBex.Immersive.Hub.Configuration;

[DebuggerDisplay($"{{{nameof(Key)}}} : {{{nameof(Value)}}}")]
public class Property
{
    public string Key { get; set; }
    public string Value { get; set; }
}
