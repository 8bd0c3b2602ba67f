/*
 * Builds a fresh LogMessage from plain text and a severity, which defaults to Information. It sets
 * the origin to the given connector, the given session or the hub engine, then passes the message
 * and optional data to IHubContext.AddStateMessage. Because every call creates its own message,
 * callers never share or mutate one another's messages.
 */
using GarteBex.Immersive.Hub.Connectors;
using GarteBex.Immersive.Hub.Logs;
using GarteBex.Immersive.Hub.Sessions;

namespace GarteBex.Immersive.Hub.Extensions;

public static class HubContextLogExtensions
{
    /// <summary>
    /// Logs a message for a connector. Origin is automatically set to the connector.
    /// </summary>
    public static void AddConnectorMessage(
        this IHubContext hub,
        IConnector connector,
        string text,
        object? data = null,
        LogMessageType type = LogMessageType.Information)
    {
        var message = new LogMessage
        {
            Text = text,
            Severity = type,
            Origin = LogOrigin.Connector(connector)
        };

        // This goes straight to the hub context and does not call ConnectorBase.AddStateMessage,
        // so nothing is added to the connector's own StateMessages list.
        hub.AddStateMessage(message, data);
    }

    /// <summary>
    /// Logs a message for a session. Origin is automatically set to the session.
    /// </summary>
    public static void AddSessionMessage(
        this IHubContext hub,
        ISession session,
        string text,
        object? data = null,
        LogMessageType type = LogMessageType.Information)
    {
        var message = new LogMessage
        {
            Text = text,
            Severity = type,
            Origin = LogOrigin.Session(session)
        };

        hub.AddStateMessage(message, data);
    }

    /// <summary>
    /// Logs a message for the hub engine itself.
    /// </summary>
    public static void AddHubMessage(
        this IHubContext hub,
        string text,
        object? data = null,
        LogMessageType type = LogMessageType.Information)
    {
        var message = new LogMessage
        {
            Text = text,
            Severity = type,
            Origin = LogOrigin.Hub()
        };

        hub.AddStateMessage(message, data);
    }
}
