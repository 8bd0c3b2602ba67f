/*
 * Immutable record of a connector's status with an optional message; the two-argument constructor
 * leaves the message null.
 */
namespace GarteBex.Immersive.Hub.Connectors;

public readonly struct StatusChangedEventArgs(IConnector connector, Status status, string? message)
{
    public StatusChangedEventArgs(IConnector connector, Status status) : this(connector, status, null)
    {
    }

    public readonly IConnector Connector = connector;
    public readonly Status Status = status;
    public readonly string? Message = message;
}
