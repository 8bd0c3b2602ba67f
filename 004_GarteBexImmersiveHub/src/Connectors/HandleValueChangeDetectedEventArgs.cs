/*
 * Carries a value change reported by a connector: the path, the owning connector, the handle
 * status and message, the new value and when it changed.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using GarteBex.Immersive.Hub.Handles;

namespace GarteBex.Immersive.Hub.Connectors;

[DebuggerDisplay("{Path} : {Value}")]
public struct HandleValueChangeDetectedEventArgs
{
    public HandleValueChangeDetectedEventArgs(string path, IConnector owner, HandleStatus status,
        string statusMessage, string? value, DateTime? changedDate)
    {
        HandledDate = null;
        // A null path throws ArgumentNullException. HandledDate has no constructor parameter and
        // always starts null.
        ArgumentNullException.ThrowIfNull(path);
        Path = path;
        Owner = owner;
        Status = status;
        StatusMessage = statusMessage;
        Value = value;
        ChangeDate = changedDate;
    }

    public IConnector Owner { get; set; }

    [DataMember(EmitDefaultValue = false)]
    public string Path { get; set; }

    [DataMember(EmitDefaultValue = false)]
    public DateTime? HandledDate { get; set; }

    [DataMember(EmitDefaultValue = false)]
    public DateTime? ChangeDate { get; set; }

    [DataMember(EmitDefaultValue = false)]
    public string? Value { get; set; }

    [DataMember(EmitDefaultValue = false)]
    public HandleStatus Status { get; set; }

    [DataMember(EmitDefaultValue = false)]
    public string? StatusMessage { get; set; }
}
