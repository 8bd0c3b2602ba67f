/*
 * Names where a log message comes from: the hub, a connector (by its name) or a session (by its
 * name and identifier).
 */
using GarteBex.Immersive.Hub.Connectors;
using GarteBex.Immersive.Hub.Sessions;

namespace GarteBex.Immersive.Hub.Logs;

public sealed record LogOrigin(LogOriginKind Kind, string? Name, string? Id)
{
    public static LogOrigin Hub(string name = "Hub", string? id = null) => new(LogOriginKind.Hub, name, id);

    public static LogOrigin Connector(IConnector connector) => new(LogOriginKind.Connector, connector.Name, null);

    public static LogOrigin Session(ISession session) => new(LogOriginKind.Session, session.Name, session.Identifier);
}
