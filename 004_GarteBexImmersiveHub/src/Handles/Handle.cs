/*
 * The plain IHandle: a path fixed at construction and the state a connector fills in.
 */
using System.Diagnostics;

namespace GarteBex.Immersive.Hub.Handles;

[DebuggerDisplay("{Path} : {Value} ({Status})")]
public class Handle(string path) : IHandle
{
    public string Path { get; } = path;

    public string Value { get; set; } = null!;

    public DateTime? ChangeDate { get; set; }

    public DateTime? HandledDate { get; set; }

    public HandleFailure[] Failures { get; set; } = null!;

    public HandleStatus Status { get; set; }

    public SupportStatus SupportStatus { get; set; }

    public string StatusMessage { get; set; } = null!;
}
